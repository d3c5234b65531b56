namespace GarreLix.Code.Globalization
{
    /// <summary>
    /// Required by tools.
    /// </summary>
    /// <param name="str">lpSource</param>
    /// <param name="affirm">Defines whether it is a depricated resource.</param>
    public delegate void ActionDialog(string str, out bool affirm);
}
