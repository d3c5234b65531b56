/*
 * Base class whose virtual Serialize returns an empty array and whose Deserialize does nothing.
 */
namespace GarreLix.Resources
{
    public class ResAccessInfoBase
    {
        public virtual byte[] Serialize()
        {
            return new byte[0];
        }

        public virtual void Deserialize()
        {

        }
    }
}
