/*
 * Declares three enums with implicit values counting from 0.
 */
namespace GarreLix.BPlusTree64
{

    public enum CommitState { No, Booked, Allocated, Committed, Free };
    public enum PointerType { BufferNumber, DataPointer }
    /// <summary>
    /// Array codes sit 10 above their element codes, e.g. Int32 4 and Int32Array 14.
    /// </summary>
    public enum TypeCodes { Bool, Byte, Char, Short, Int32, Int64, Float, Double, DateTime, String, BoolArray, ByteArray, CharArray, ShortArray, Int32Array, Int64Array, FloatArray, DoubleArray, DateTimeArray, StringArray, Other };
}
