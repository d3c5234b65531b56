/*
 * Abstract base for a tree node's data pointer. Subclasses supply the value type, the size limits,
 * serialization and instance creation. The base builds ordering, equality, copying and a null test
 * on top of those members. A pointer is identified by its buffer number nbuf, and Prev and Next
 * let pointers be chained into a list. GetDataType maps a one-byte type code to a CLR type.
 */
using System;

namespace GarreLix.BPlusTree64
{
    public abstract class NodeDataPointer : IComparable
    {
        public Guid guid = Guid.Empty;

        public NodeDataPointer Prev = null;
        public NodeDataPointer Next = null;
        /// <summary>
        /// -1 means the pointer has no buffer number, and ToString then prints "mem" in its place.
        /// </summary>
        public long nbuf = -1;
        /// <summary>
        /// Defaults to 1024 * 1024 * 1024 = 1073741824.
        /// </summary>
        public long bufferKey = (1024 * 1024 * 1024);
        /// <summary>
        /// Holds the serialized bytes; Serialize(ptype) fills it through the abstract overload.
        /// </summary>
        public byte[] data = null;

        protected NodeDataPointer() { }
        public abstract Type DataType { get;}
        public abstract int maxSize { get;}
        public abstract int size { get; set; }
        public abstract bool FixSized { get; }
        public abstract object dataObj { get; set; }
        public abstract void Serialize(PointerType ptype, out byte[] buffer);
        public abstract object Deserialize(PointerType ptype, byte[] buffer, int istart, ref int length);
        public abstract NodeDataPointer CreateInstance(long bufferNumber);
        public virtual void MaterializeData() { }
        public virtual void NodeMaterialized() { }
        public virtual void NodeDestroied(bool deleted) { }
        /// <summary>
        /// Orders by descending nbuf: with nbuf 5 against 3 it returns -1, so higher buffer numbers
        /// sort first. An argument that is not a NodeDataPointer throws BplusTreeException.
        /// </summary>
        public int CompareTo(object obj)
        {
            NodeDataPointer n = obj as NodeDataPointer;

            if (n == null)
                throw new BplusTreeException("An object of type <NodeDataPointer> is expected");

            if (nbuf > n.nbuf)
                return -1;
            else if (nbuf == n.nbuf)
                return 0;
            else
                return 1;
        }
        /// <summary>
        /// Requires the exact same runtime type. Without a data object it compares buffer numbers;
        /// otherwise it compares dataObj with the object == operator, which is a reference
        /// comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj.GetType() == this.GetType())
            {
                NodeDataPointer n = obj as NodeDataPointer;

                if (dataObj == null)
                    return (nbuf == n.nbuf);
                else
                    return this.dataObj == n.dataObj;
            }
            else
                return false;
        }
        /// <summary>
        /// Hashes only nbuf, which matches the nbuf comparison used in Equals when dataObj is null.
        /// </summary>
        public override int GetHashCode()
        {
            return nbuf.GetHashCode();
        }
        /// <summary>
        /// Gives three forms: only the buffer number when there is no data, "nbuf &gt;&gt; value"
        /// when stored, and "mem &gt;&gt; value" when nbuf is -1.
        /// </summary>
        public override string ToString()
        {
            if (dataObj == null)
                return nbuf.ToString();
            else if (nbuf != -1)
                return nbuf.ToString() + " >> " + dataObj.ToString();
            else
                return "mem >> " + dataObj.ToString();
        }
        public virtual bool IsLinked()
        { return false; }
        /// <summary>
        /// Builds through CreateInstance(), which passes -1, and then overwrites nbuf, size,
        /// dataObj and data. The data array reference is shared rather than cloned, and guid, Prev
        /// and Next are left at their defaults.
        /// </summary>
        public NodeDataPointer Duplicate()
        {
            NodeDataPointer n;

            n = this.CreateInstance();
            n.nbuf = this.nbuf;
            n.size = this.size;
            n.dataObj = this.dataObj;
            n.data = this.data;

            return n;
        }
        /// <summary>
        /// For long-typed pointers the value -1 also counts as null, besides a null dataObj.
        /// </summary>
        public bool IsNull
        {
            get
            {
                if (DataType != typeof(long))
                    return dataObj == null;
                else
                    return (dataObj == null || (long)dataObj == -1);
            }
        }
        public virtual NodeDataPointer CreateInstance() { return CreateInstance(-1); }
        public void Serialize(PointerType ptype)
        {
            this.Serialize(ptype, out data);
        }
        /// <summary>
        /// Sets isGenerator to false on every path and returns null for any unlisted code.
        /// </summary>
        public static Type GetDataType(byte btype, out bool isGenerator)
        {
            TypeCodes type = (TypeCodes)btype;

            isGenerator = false;

            switch (type)
            {
                case TypeCodes.Bool: return typeof(Boolean);
                case TypeCodes.Byte: return typeof(Byte);
                case TypeCodes.Char: return typeof(Char);
                case TypeCodes.Short: return typeof(Int16);
                case TypeCodes.Int32: return typeof(Int32);
                case TypeCodes.Int64: return typeof(Int64);
                case TypeCodes.Float: return typeof(float);
                case TypeCodes.Double: return typeof(double);
                case TypeCodes.DateTime: return typeof(DateTime);
                case TypeCodes.String: return typeof(String);
                case TypeCodes.BoolArray: return typeof(Boolean[]);
                case TypeCodes.ByteArray: return typeof(Byte[]);
                case TypeCodes.CharArray: return typeof(Char[]);
                case TypeCodes.ShortArray: return typeof(Int16[]);
                case TypeCodes.Int32Array: return typeof(Int32[]);
                case TypeCodes.Int64Array: return typeof(Int64[]);
                case TypeCodes.FloatArray: return typeof(float[]);
                case TypeCodes.DoubleArray: return typeof(double[]);
                case TypeCodes.DateTimeArray: return typeof(DateTime[]);
                case TypeCodes.StringArray: return typeof(String[]);
                default: return null;
            }
        }
    }
}
