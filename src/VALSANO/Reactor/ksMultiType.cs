/*
 * Holds one value of a scalar or array type as a raw byte buffer tagged with a Types code and an
 * element count, and converts between that buffer and C# primitives, strings, engine vectors,
 * quaternions, colors and JSON. Every typed setter funnels into Set or SetArray, which retag the
 * instance, allocate a fresh buffer sized for the value, write it through a per-type setter
 * delegate that advances a shared index, and then raise OnSet. Every getter starts at index 0 and
 * reads through a per-type getter that switches on the stored tag, so any stored type can be read
 * back as any other with conversion. Vector, quaternion and color values carry no tag of their own
 * and are stored as FLOAT_ARRAY. Static Initialize and Convert tables map runtime types to these
 * properties for callers holding only an object and a Type, and the arithmetic operators choose a
 * result type from both operands' tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace VALSANO.Reactor
{
  /// <summary>
  /// Class for storing multiple types of data.
  /// </summary>
  public class ksMultiType
  {
    /// <summary>
    /// Types of data that can be stored in a <see cref="ksMultiType"/>.
    /// </summary>
    public enum Types
    {
      /// <summary>
      /// Scalar codes run from 0 to 6 with no 7, and each array code sets bit 0x08 on its scalar
      /// code (STRING 2 pairs with STRING_ARRAY 0x0a), so any new type must keep that pairing for
      /// JSON type detection to work.
      /// </summary>
      INT = 0,
      FLOAT = 1,
      STRING = 2,
      BOOL = 3,
      UINT = 4,
      BYTE = 5,
      LONG = 6,
      INT_ARRAY = 0x08,
      FLOAT_ARRAY = 0x09,
      STRING_ARRAY = 0x0a,
      BOOL_ARRAY = 0x0b,
      UINT_ARRAY = 0x0c,
      BYTE_ARRAY = 0x0d,
      LONG_ARRAY = 0x0e,
      /// <summary>
      /// Default tag of a new instance, and the result of JSON detection for values it cannot map;
      /// the getters answer it with 0, NaN, false or an empty string through their empty-data check
      /// or default branch.
      /// </summary>
      UNDEFINED = 0xff
    }
    
    /// <summary>
    /// Lambda for returning values in the data based on the specified index.
    /// </summary>
    private delegate T Getter<T>(ref int index);

    /// <summary>
    /// Lambda for writing values into the data at the specified index.
    /// </summary>
    private delegate void Setter<T>(ref int index, T value);

    /// <summary>
    /// Lambda for serializing classes to JSON.
    /// </summary>
    private delegate ksJSON JSONSerializer<T>(T value);

    /// <summary>
    /// Handler for when the data is set.
    /// </summary>
    internal delegate void OnSetHandler(ksMultiType multiType);

    /// <summary>
    /// Lambda for setting a <see cref="ksMultiType"/> from an object of a given type.
    /// </summary>
    internal delegate void Initializer(ksMultiType multiType, object value);

    /// <summary>
    /// Lambda for converting a <see cref="ksMultiType"/> to an object of a given type.
    /// </summary>
    internal delegate object Converter(ksMultiType multiType);

    /// <summary>
    /// Dictionary of data types to <see cref="Initializer"/>.
    /// </summary>
    internal static Dictionary<Type, Initializer> Initialize
    {
      // Created on first access rather than in a field initializer because the static
      // UnityExtender field below is initialized before the static constructor body runs, and its
      // constructor already writes into this table.
      get
      {
        if (m_initializers == null)
        {
          m_initializers = new Dictionary<Type, Initializer>();
        }
        return m_initializers;
      }
    }

    /// <summary>
    /// Dictionary of data types to <see cref="Converter"/>.
    /// </summary>
    internal static Dictionary<Type, Converter> Convert
    {
      // Lazily created for the same reason as Initialize: the Unity extender registers converters
      // before the static constructor body runs.
      get
      {
        if (m_converters == null)
        {
          m_converters = new Dictionary<Type, Converter>();
        }
        return m_converters;
      }
    }

    /// <summary>
    /// Handler for when the data is set.
    /// </summary>
    internal OnSetHandler OnSet
    {
      // Called by Set and SetArray after each typed write; writes made through the Type, Data and
      // ArrayLength properties do not raise it.
      get { return m_onSet; }
      set { m_onSet = value; }
    }

    /// <summary>
    /// The type of the data being stored.
    /// </summary>
    private Types m_type = Types.UNDEFINED;

    /// <summary>
    /// If this is an array, then this specified the length of the array.
    /// </summary>
    private int m_arrayLength = -1;

    /// <summary>
    /// The underlying data.
    /// </summary>
    private byte[] m_data = new byte[0];

    /// <summary>
    /// Bit that turns a scalar Types code into its array code; only GetTypeFromJson uses it.
    /// </summary>
    private const int ARRAY_FLAG = 0x08;
    private OnSetHandler m_onSet;
    /// <summary>
    /// Both tables are static and shared by all instances, so entries added later, such as by the
    /// Unity extender, affect IsSupported, the object constructor and GetValue for every instance.
    /// </summary>
    private static Dictionary<Type, Initializer> m_initializers;
    private static Dictionary<Type, Converter> m_converters;

    /// <summary>
    /// Constructing this instance registers the Unity Vector3, Vector2, Quaternion and Color
    /// entries in the static tables; as a static field initializer it runs during type
    /// initialization, before the static constructor body.
    /// </summary>
    internal static MultiTypeUnityExtender UnityExtender = new MultiTypeUnityExtender();

    /// <summary>
    /// Registers one initializer and one converter for each scalar and array type the class
    /// exposes, including the ks vector, quaternion and color types. Scalar initializers unbox with
    /// a direct cast, which throws on a mismatched or null value, while most array initializers use
    /// 'as', which turns a mismatched value into a stored null array.
    /// </summary>
    static ksMultiType()
    {
      Initialize[typeof(int)] = delegate(ksMultiType multiType, object value)
      {
        // Unboxing must match the exact type: a boxed long passed for typeof(int) throws
        // InvalidCastException, which the object constructor catches and logs.
        multiType.Int = (int)value;
      };

      Initialize[typeof(int[])] = delegate(ksMultiType multiType, object value)
      {
        // 'as' yields null for anything that is not an int[], so a mismatched object stores a null
        // INT_ARRAY instead of throwing.
        multiType.IntArray = value as int[];
      };

      Convert[typeof(int)] = delegate(ksMultiType multiType)
      {
        return multiType.Int;
      };

      Convert[typeof(int[])] = delegate(ksMultiType multiType)
      {
        return multiType.IntArray;
      };

      Initialize[typeof(float)] = delegate(ksMultiType multiType, object value)
      {
        multiType.Float = (float)value;
      };

      Initialize[typeof(float[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.FloatArray = value as float[];
      };

      Convert[typeof(float)] = delegate(ksMultiType multiType)
      {
        return multiType.Float;
      };

      Convert[typeof(float[])] = delegate(ksMultiType multiType)
      {
        return multiType.FloatArray;
      };

      Initialize[typeof(string)] = delegate(ksMultiType multiType, object value)
      {
        multiType.String = value as string;
      };

      Initialize[typeof(string[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.StringArray = value as string[];
      };

      Convert[typeof(string)] = delegate(ksMultiType multiType)
      {
        return multiType.String;
      };

      Convert[typeof(string[])] = delegate(ksMultiType multiType)
      {
        return multiType.StringArray;
      };

      Initialize[typeof(bool)] = delegate(ksMultiType multiType, object value)
      {
        multiType.Bool = (bool)value;
      };

      Initialize[typeof(bool[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.BoolArray = value as bool[];
      };

      Convert[typeof(bool)] = delegate(ksMultiType multiType)
      {
        return multiType.Bool;
      };

      Convert[typeof(bool[])] = delegate(ksMultiType multiType)
      {
        return multiType.BoolArray;
      };

      Initialize[typeof(uint)] = delegate(ksMultiType multiType, object value)
      {
        multiType.UInt = (uint)value;
      };

      Initialize[typeof(uint[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.UIntArray = value as uint[];
      };

      Convert[typeof(uint)] = delegate(ksMultiType multiType)
      {
        return multiType.UInt;
      };

      Convert[typeof(uint[])] = delegate(ksMultiType multiType)
      {
        return multiType.UIntArray;
      };

      Initialize[typeof(byte)] = delegate(ksMultiType multiType, object value)
      {
        multiType.Byte = (byte)value;
      };

      Initialize[typeof(byte[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.ByteArray = value as byte[];
      };

      Convert[typeof(byte)] = delegate(ksMultiType multiType)
      {
        return multiType.Byte;
      };

      Convert[typeof(byte[])] = delegate(ksMultiType multiType)
      {
        return multiType.ByteArray;
      };

      Initialize[typeof(long)] = delegate(ksMultiType multiType, object value)
      {
        multiType.Long = (long)value;
      };

      Initialize[typeof(long[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.LongArray = value as long[];
      };

      Convert[typeof(long)] = delegate(ksMultiType multiType)
      {
        return multiType.Long;
      };

      Convert[typeof(long[])] = delegate(ksMultiType multiType)
      {
        return multiType.LongArray;
      };

      Initialize[typeof(ksVector3)] = delegate(ksMultiType multiType, object value)
      {
        multiType.KSVector3 = (ksVector3)value;
      };

      Initialize[typeof(ksVector3[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.KSVector3Array = value as ksVector3[];
      };

      Convert[typeof(ksVector3)] = delegate(ksMultiType multiType)
      {
        return multiType.KSVector3;
      };

      Convert[typeof(ksVector3[])] = delegate(ksMultiType multiType)
      {
        return multiType.KSVector3Array;
      };

      Initialize[typeof(ksVector2)] = delegate(ksMultiType multiType, object value)
      {
        multiType.KSVector2 = (ksVector2)value;
      };

      Initialize[typeof(ksVector2[])] = delegate(ksMultiType multiType, object value)
      {
        // Unlike most array initializers this one casts directly, so a value of the wrong type
        // throws instead of storing null.
        multiType.KSVector2Array = (ksVector2[])value;
      };

      Convert[typeof(ksVector2)] = delegate(ksMultiType multiType)
      {
        return multiType.KSVector2;
      };

      Convert[typeof(ksVector2[])] = delegate(ksMultiType multiType)
      {
        return multiType.KSVector2Array;
      };

      Initialize[typeof(ksQuaternion)] = delegate(ksMultiType multiType, object value)
      {
        multiType.KSQuaternion = (ksQuaternion)value;
      };

      Initialize[typeof(ksQuaternion[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.KSQuaternionArray = value as ksQuaternion[];
      };

      Convert[typeof(ksQuaternion)] = delegate(ksMultiType multiType)
      {
        return multiType.KSQuaternion;
      };

      Convert[typeof(ksQuaternion[])] = delegate(ksMultiType multiType)
      {
        return multiType.KSQuaternionArray;
      };

      Initialize[typeof(ksColor)] = delegate(ksMultiType multiType, object value)
      {
        multiType.KSColor = (ksColor)value;
      };

      Initialize[typeof(ksColor[])] = delegate(ksMultiType multiType, object value)
      {
        multiType.KSColorArray = value as ksColor[];
      };

      Convert[typeof(ksColor)] = delegate(ksMultiType multiType)
      {
        return multiType.KSColor;
      };

      Convert[typeof(ksColor[])] = delegate(ksMultiType multiType)
      {
        return multiType.KSColorArray;
      };
    }

    /// <summary>
    /// The type of the data being stored.
    /// </summary>
    public Types Type
    {
      get { return m_type; }
      // Setting Type alone reinterprets the existing bytes without converting them or raising
      // OnSet, so Data and ArrayLength must already match the new tag.
      set { m_type = value; }
    }

    /// <summary>
    /// The underlying raw data.
    /// </summary>
    public byte[] Data
    {
      get { return m_data; }
      // The array is stored as given, not copied, so later changes to the caller's array show
      // through the getters.
      set { m_data = value; }
    }

    /// <summary>
    /// The array length of this ksMultiType.
    /// </summary>
    public int ArrayLength
    {
      get { return m_arrayLength; }
      // -1 marks a null array, 1 a scalar written by Set, and any other value the element count
      // that GetArray decodes.
      set { m_arrayLength = value; }
    }

    /// <summary>
    /// True if the specified type is supported by ksMultiType.
    /// </summary>
    public static bool IsSupported(Type type)
    {
      // Checks only the Initialize table, so a type with a converter but no initializer reports
      // false.
      return Initialize.ContainsKey(type);
    }

    /// <summary>
    /// Leaves the instance UNDEFINED with an empty buffer and ArrayLength -1; scalar getters then
    /// return their empty-data default and array getters return null.
    /// </summary>
    public ksMultiType()
    {
    }

    /// <summary>
    /// Create the ksMultiType from the data and type.
    /// </summary>
    public static ksMultiType Create(byte[] data, Types type = Types.BYTE_ARRAY, int arrayLength = -2)
    {
      // The -2 default means the byte count becomes the length, which suits the BYTE_ARRAY
      // default; any value from -1 up is kept as given. Create(new byte[5]) yields BYTE_ARRAY with
      // ArrayLength 5, while passing -1 makes the array getters return null despite the bytes. The
      // data is not copied and OnSet is not raised.
      return new ksMultiType()
      {
        Data = data,
        Type = type,
        ArrayLength = arrayLength >= -1 ? arrayLength : data.Length
      };
    }

    /// <summary>
    /// Returns a deep copy of this ksMultiType.
    /// </summary>
    public ksMultiType Clone()
    {
      // Copies the bytes one by one so the clone owns its own buffer; the OnSet handler is not
      // carried over to the clone.
      byte[] newData = new byte[m_data.Length];
      for (int i = 0; i < newData.Length; ++i)
      {
        newData[i] = m_data[i];
      }
      return Create(newData, m_type, m_arrayLength);
    }

    /// <summary>
    /// Builds an instance from a boxed value using the Initialize entry for its type. An unboxing
    /// cast that fails throws before any setter runs, so the error is logged and the instance stays
    /// UNDEFINED; an unsupported type only logs a warning.
    /// </summary>
    internal ksMultiType(object value, Type type)
    {
      if (Initialize.ContainsKey(type))
      {
        try
        {
          Initialize[type](this, value);
        }
        catch (Exception e)
        {
          ksLog.Error(this, "Error initializing ksMultiType from " + type, e);
        }
      }
      else
      {
        ksLog.Warning(this, "ksMultiType does not support type " + type);
      }
    }

    /// <summary>
    /// Reads the value back as the requested type through the Convert table, boxing value types; an
    /// unregistered type logs a warning and returns null rather than throwing.
    /// </summary>
    internal object GetValue(Type type)
    {
      if (Convert.ContainsKey(type))
      {
        return Convert[type](this);
      }
      ksLog.Warning(this, "ksMultiType does not support type " + type);
      return null;
    }

    public ksMultiType(int value)
    {
      Int = value;
    }

    public ksMultiType(int[] value)
    {
      IntArray = value;
    }

    /// <summary>
    /// The int data, or 0 if not applicable.
    /// </summary>
    public int Int
    {
      // Reads the first element whatever the tag, so an INT_ARRAY of [7, 8] returns 7 and a STRING
      // holding "42" returns 42.
      get
      {
        return Get((Getter<int>)GetInt);
      }
      set
      {
        // Replaces the buffer with 4 bytes, the marshaled size of int, and retags as INT,
        // discarding the previous type and data.
        Set(value, (Setter<int>)Set, Types.INT);
      }
    }

    /// <summary>
    /// The int array data, or null if not applicable.
    /// </summary>
    public int[] IntArray
    {
      get
      {
        // Decodes ArrayLength elements from offset 0 with the same converter as Int, so a scalar
        // INT of 5 reads back as [5] and a null array reads as null.
        return GetArray((Getter<int>)GetInt);
      }
      set
      {
        // An array of n ints takes 4n bytes; a null array stores no bytes and sets ArrayLength to
        // -1.
        SetArray(value, (Setter<int>)Set, Types.INT_ARRAY);
      }
    }

    public static implicit operator ksMultiType(int value)
    {
      return new ksMultiType(value);
    }

    /// <summary>
    /// A null reference converts to 0 instead of throwing; the array conversions return null in the
    /// same case.
    /// </summary>
    public static implicit operator int(ksMultiType value)
    {
      return value != null ? value.Int : 0;
    }

    public static implicit operator ksMultiType(int[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator int[](ksMultiType value)
    {
      return value != null ? value.IntArray : null;
    }

    /// <summary>
    /// Reads one value at index, advances index past it and converts it to int from whatever type
    /// is stored. Floats truncate toward zero (2.9 becomes 2), strings that do not parse give 0,
    /// and bools give 0 or 1. The empty-data check covers UNDEFINED instances and null arrays.
    /// </summary>
    int GetInt(ref int index)
    {
      if (m_data.Length == 0) return 0;
      switch (m_type)
      {
        case Types.INT:
        case Types.INT_ARRAY:
          return Parse<int>(ref index);
        case Types.FLOAT:
        case Types.FLOAT_ARRAY:
          return (int)Parse<float>(ref index);
        case Types.STRING:
        case Types.STRING_ARRAY:
          int value;
          // Text that fails to parse, including out-of-range text such as "3000000000", yields 0;
          // the string is still consumed, so index moves on to the next element.
          if (!System.Int32.TryParse(ParseString(ref index), out value))
          {
            return 0;
          }
          return value;
        case Types.BOOL:
        case Types.BOOL_ARRAY:
          if (!ParseBool(ref index))
            return 0;
          return 1;
        case Types.UINT:
        case Types.UINT_ARRAY:
          return (int)Parse<uint>(ref index);
        case Types.BYTE:
        case Types.BYTE_ARRAY:
          return ParseByte(ref index);
        case Types.LONG:
        case Types.LONG_ARRAY:
          return (int)Parse<long>(ref index);
        default:
          return 0;
      }
    }

    public ksMultiType(float value)
    {
      Float = value;
    }

    public ksMultiType(float[] value)
    {
      FloatArray = value;
    }

    /// <summary>
    /// The float data, or 0 if not applicable.
    /// </summary>
    public float Float
    {
      get
      {
        return Get((Getter<float>)GetFloat);
      }
      set
      {
        Set(value, (Setter<float>)Set, Types.FLOAT);
      }
    }

    /// <summary>
    /// The float array data, or null if not applicable.
    /// </summary>
    public float[] FloatArray
    {
      get
      {
        return GetArray((Getter<float>)GetFloat);
      }
      set
      {
        SetArray(value, (Setter<float>)Set, Types.FLOAT_ARRAY);
      }
    }

    public static implicit operator ksMultiType(float value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator float(ksMultiType value)
    {
      return value != null ? value.Float : 0;
    }

    public static implicit operator ksMultiType(float[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator float[](ksMultiType value)
    {
      return value != null ? value.FloatArray : null;
    }

    /// <summary>
    /// Applies the same conversions as GetInt but returns NaN instead of 0 when there is no data or
    /// the tag is unrecognised, so Float on an UNDEFINED instance is NaN.
    /// </summary>
    float GetFloat(ref int index)
    {
      if (m_data.Length == 0) return Single.NaN;
      switch (m_type)
      {
        case Types.INT:
        case Types.INT_ARRAY:
          return Parse<int>(ref index);
        case Types.FLOAT:
        case Types.FLOAT_ARRAY:
          return Parse<float>(ref index);
        case Types.STRING:
        case Types.STRING_ARRAY:
          float value;
          // float.TryParse uses the current culture; unparseable text yields 0, whereas missing
          // data yields NaN.
          if (!float.TryParse(ParseString(ref index), out value))
          {
            return 0;
          }
          return value;
        case Types.BOOL:
        case Types.BOOL_ARRAY:
          if (!ParseBool(ref index))
            return 0;
          return 1;
        case Types.UINT:
        case Types.UINT_ARRAY:
          return Parse<uint>(ref index);
        case Types.BYTE:
        case Types.BYTE_ARRAY:
          return ParseByte(ref index);
        case Types.LONG:
        case Types.LONG_ARRAY:
          return Parse<long>(ref index);
        default:
          return Single.NaN;
      }
    }

    public ksMultiType(string value)
    {
      String = value;
    }

    public ksMultiType(string[] value)
    {
      StringArray = value;
    }

    /// <summary>
    /// The string data, or null if not applicable.
    /// </summary>
    public string String
    {
      get
      {
        // Delegates to ToString, so for array tags this returns a bracketed list such as "[1, 2,
        // 3]" rather than the first element, unlike the other scalar getters.
        return ToString();
      }
      set
      {
        int cSize = Marshal.SizeOf(typeof(int));
        // The buffer holds a 4-byte length prefix followed by the UTF-8 bytes, so "héllo" (6 UTF-8
        // bytes, since é takes 2) needs 10 bytes and a null string needs 4, written as an empty
        // string. Passing the size keeps Set from falling back to Marshal.SizeOf.
        int size = cSize + (value == null ? 0 : System.Text.Encoding.UTF8.GetByteCount(value));
        Set(value, (Setter<string>)SetString, Types.STRING, size);
      }
    }

    /// <summary>
    /// The string array data, or null if not applicable.
    /// </summary>
    public string[] StringArray
    {
      get
      {
        // Walks the length-prefixed records in order; each ParseString call leaves index at the
        // start of the next record.
        return GetArray((Getter<string>)GetString);
      }
      set
      {
        int cSize = Marshal.SizeOf(typeof(int));
        // The buffer is the sum, per element, of a 4-byte prefix plus its UTF-8 bytes, so ["ab",
        // null] needs 4 + 2 + 4 + 0 = 10 bytes. An empty array totals 0, and SetArray then stores
        // no bytes, which reads back as an empty array because ArrayLength is 0.
        int size = 0;
        if (value != null)
        {
          foreach (string s in value)
          {
            size += cSize + (s == null ? 0 : System.Text.Encoding.UTF8.GetByteCount(s));
          }
        }
        SetArray(value, (Setter<string>)SetString, Types.STRING_ARRAY, size);
      }
    }

    public static implicit operator ksMultiType(string value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator string(ksMultiType value)
    {
      return value != null ? value.String : null;
    }

    public static implicit operator ksMultiType(string[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator string[](ksMultiType value)
    {
      return value != null ? value.StringArray : null;
    }

    /// <summary>
    /// Formats numbers and bools by string concatenation, so a bool yields "True" or "False" and a
    /// float follows the current culture's format; stored strings come back as written.
    /// </summary>
    string GetString(ref int index)
    {
      if (m_data.Length == 0) return "";
      switch (m_type)
      {
        case Types.INT:
        case Types.INT_ARRAY:
          return Parse<int>(ref index) + "";
        case Types.FLOAT:
        case Types.FLOAT_ARRAY:
          return Parse<float>(ref index) + "";
        case Types.STRING:
        case Types.STRING_ARRAY:
          return ParseString(ref index);
        case Types.BOOL:
        case Types.BOOL_ARRAY:
          return ParseBool(ref index) + "";
        case Types.UINT:
        case Types.UINT_ARRAY:
          return Parse<uint>(ref index) + "";
        case Types.BYTE:
        case Types.BYTE_ARRAY:
          return ParseByte(ref index) + "";
        case Types.LONG:
        case Types.LONG_ARRAY:
          return Parse<long>(ref index) + "";
        default:
          return "";
      }
    }

    /// <summary>
    /// Writes the byte length as an int at index, then the UTF-8 bytes right after it, leaving
    /// index past the last byte. The caller must size m_data from the same UTF-8 byte counts so the
    /// prefix and bytes fit.
    /// </summary>
    void SetString(ref int index, string value)
    {
      if (value == null)
        value = "";

      int length = System.Text.Encoding.UTF8.GetByteCount(value);
      FixedDataWriter.WriteData<int>(m_data, m_data.Length, index, length);
      index += Marshal.SizeOf(typeof(int));
      // GetBytes returns the number of bytes written, which equals the length stored in the
      // prefix.
      index += System.Text.Encoding.UTF8.GetBytes(value, 0, value.Length, m_data, index);
    }

    /// <summary>
    /// Mirrors SetString: reads the 4-byte length, decodes that many UTF-8 bytes and leaves index
    /// after them, so repeated calls step through a string array.
    /// </summary>
    string ParseString(ref int index)
    {
      int count = FixedDataParser.ParseFromBytes<int>(m_data, index);
      index += Marshal.SizeOf(typeof(int));
      string value = System.Text.Encoding.UTF8.GetString(m_data, index, count);
      index += count;
      return value;
    }

    public ksMultiType(bool value)
    {
      Bool = value;
    }

    public ksMultiType(bool[] value)
    {
      BoolArray = value;
    }

    /// <summary>
    /// The bool data, or false if not applicable.
    /// </summary>
    public bool Bool
    {
      get
      {
        return Get((Getter<bool>)GetBool);
      }
      set
      {
        // Passes size 1 because Marshal.SizeOf(typeof(bool)) is 4; the value occupies bit 0 of
        // that single byte.
        Set(value, (Setter<bool>)SetBool, Types.BOOL, 1);
      }
    }

    /// <summary>
    /// The bool array data, or null if not applicable.
    /// </summary>
    public bool[] BoolArray
    {
      get
      {
        // Bools are bit-packed, so the index GetBool advances counts bits, not bytes.
        return GetArray((Getter<bool>)GetBool);
      }
      set
      {
        // Packs eight bools per byte, rounding up: 8 values need 1 byte and 9 need 2. An empty
        // array still gets 1 byte because (0 - 1) / 8 truncates to 0.
        int size = (value == null ? 0 : 1 + (value.Length - 1)/8);
        SetArray(value, (Setter<bool>)SetBool, Types.BOOL_ARRAY, size);
      }
    }

    public static implicit operator ksMultiType(bool value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator bool(ksMultiType value)
    {
      return value != null && value.Bool;
    }

    public static implicit operator ksMultiType(bool[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator bool[](ksMultiType value)
    {
      return value != null ? value.BoolArray : null;
    }

    /// <summary>
    /// Non-zero numbers read as true. A string is true unless it is empty or equals "false"
    /// ignoring case, so "0" and "no" both read as true.
    /// </summary>
    bool GetBool(ref int index)
    { 
      if (m_data.Length == 0) return false;
      switch (m_type)
      {
      case Types.INT:
      case Types.INT_ARRAY:
        return Parse<int>(ref index) != 0;
      case Types.FLOAT:
      case Types.FLOAT_ARRAY:
        return Parse<float>(ref index) != 0;
      case Types.STRING:
      case Types.STRING_ARRAY:
        string value = ParseString(ref index);
        return value.Length > 0 && !value.Equals("false", StringComparison.InvariantCultureIgnoreCase);
      case Types.BOOL:
      case Types.BOOL_ARRAY:
        return ParseBool(ref index);
      case Types.UINT:
      case Types.UINT_ARRAY:
        return Parse<uint>(ref index) != 0;
      case Types.BYTE:
      case Types.BYTE_ARRAY:
        return (int)ParseByte(ref index) != 0;
      case Types.LONG:
      case Types.LONG_ARRAY:
        return Parse<long>(ref index) != 0;
      default:
        return false;
      }
    }

    /// <summary>
    /// Treats index as a bit position: index 11 sets or clears bit 3 of byte 1. Each branch touches
    /// only that bit, so neighbouring packed values survive, and index then advances by one bit.
    /// </summary>
    void SetBool(ref int index, bool value)
    {
      int byteIndex = index/8;
      int bitIndex = index%8;
      if (value)
      {
        m_data[byteIndex] |= (byte)(1 << bitIndex);
      }
      else
      {
        m_data[byteIndex] &= (byte)~(1 << bitIndex);
      }
      index++;
    }

    /// <summary>
    /// Reads the bit that SetBool wrote at the same bit position and advances index by one bit.
    /// </summary>
    bool ParseBool(ref int index)
    {
      int byteIndex = index / 8;
      int bitIndex = index % 8;
      index++;
      return (m_data[byteIndex] & (byte)(1 << bitIndex)) != 0;
    }

    public ksMultiType(uint value)
    {
      UInt = value;
    }

    public ksMultiType(uint[] value)
    {
      UIntArray = value;
    }

    /// <summary>
    /// The uint data, or 0 if not applicable.
    /// </summary>
    public uint UInt
    {
      get
      {
        return Get<uint>((Getter<uint>)GetUInt);
      }
      set
      {
        Set(value, (Setter<uint>)Set, Types.UINT);
      }
    }

    /// <summary>
    /// The uint array data, or null if not applicable.
    /// </summary>
    public uint[] UIntArray
    {
      get
      {
        return GetArray((Getter<uint>)GetUInt);
      }
      set
      {
        SetArray(value, (Setter<uint>)Set, Types.UINT_ARRAY);
      }
    }

    public static implicit operator ksMultiType(uint value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator uint(ksMultiType value)
    {
      return value != null ? value.UInt : 0U;
    }

    public static implicit operator ksMultiType(uint[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator uint[](ksMultiType value)
    {
      return value != null ? value.UIntArray : null;
    }

    /// <summary>
    /// Negative ints, floats and longs clamp to 0 before the cast, so -5 reads as 0 instead of
    /// wrapping, and positive floats truncate, so 3.7 reads as 3. Strings parse with
    /// UInt32.TryParse, which rejects text such as "-5" and yields 0.
    /// </summary>
    uint GetUInt(ref int index)
    {
      if (m_data.Length == 0) return 0;
      switch (m_type)
      {
        case Types.INT:
        case Types.INT_ARRAY:
          return (uint)Math.Max(0, Parse<int>(ref index));
        case Types.FLOAT:
        case Types.FLOAT_ARRAY:
          return (uint)Math.Max(0, Parse<float>(ref index));
        case Types.STRING:
        case Types.STRING_ARRAY:
          uint value;
          if (!System.UInt32.TryParse(ParseString(ref index), out value))
          {
            return 0;
          }
          return value;
        case Types.BOOL:
        case Types.BOOL_ARRAY:
          if (!ParseBool(ref index))
            return 0;
          return 1;
        case Types.UINT:
        case Types.UINT_ARRAY:
          return Parse<uint>(ref index);
        case Types.BYTE:
        case Types.BYTE_ARRAY:
          return ParseByte(ref index);
        case Types.LONG:
        case Types.LONG_ARRAY:
          return (uint)Math.Max(0, Parse<long>(ref index));
        default:
          return 0;
      }
    }

    public ksMultiType(byte value)
    {
      Byte = value;
    }

    public ksMultiType(byte[] value)
    {
      ByteArray = value;
    }

    /// <summary>
    /// The byte data, or 0 if not applicable.
    /// </summary>
    public byte Byte
    {
      get
      {
        return Get<byte>((Getter<byte>)GetByte);
      }
      set
      {
        Set(value, (Setter<byte>)SetByte, Types.BYTE);
      }
    }

    /// <summary>
    /// The byte array data, or null if not applicable.
    /// </summary>
    public byte[] ByteArray
    {
      get
      {
        return GetArray((Getter<byte>)GetByte);
      }
      set
      {
        // Uses 1 byte per element, so the buffer length equals the input length; the bytes are
        // copied into a new buffer, not kept by reference.
        SetArray(value, (Setter<byte>)SetByte, Types.BYTE_ARRAY);
      }
    }

    public static implicit operator ksMultiType(byte value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator byte(ksMultiType value)
    {
      return value != null ? value.Byte : (byte)0;
    }

    public static implicit operator ksMultiType(byte[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator byte[](ksMultiType value)
    {
      return value != null ? value.ByteArray : null;
    }

    /// <summary>
    /// Numeric sources are cast straight to byte; strings must parse within 0 to 255 or yield 0,
    /// and bools give 0 or 1.
    /// </summary>
    byte GetByte(ref int index)
    {
      if (m_data.Length == 0) return 0;
      switch (m_type)
      {
        case Types.INT:
        case Types.INT_ARRAY:
          return (byte)Parse<int>(ref index);
        case Types.FLOAT:
        case Types.FLOAT_ARRAY:
          return (byte)Parse<float>(ref index);
        case Types.STRING:
        case Types.STRING_ARRAY:
          byte value;
          if (!System.Byte.TryParse(ParseString(ref index), out value))
          {
            return 0;
          }
          return value;
        case Types.BOOL:
        case Types.BOOL_ARRAY:
          return (byte)(ParseBool(ref index) ? 1 : 0);
        case Types.UINT:
        case Types.UINT_ARRAY:
          return (byte)Parse<uint>(ref index);
        case Types.BYTE:
        case Types.BYTE_ARRAY:
          return ParseByte(ref index);
        case Types.LONG:
        case Types.LONG_ARRAY:
          return (byte)Parse<long>(ref index);
        default:
          return 0;
      }
    }

    /// <summary>
    /// Writes one byte at index and advances by one; SetArray sizes the buffer at one byte per
    /// element to match.
    /// </summary>
    void SetByte(ref int index, byte value)
    {
      m_data[index] = value;
      index++;
    }

    /// <summary>
    /// Returns the raw byte at index; every getter calls it for the BYTE and BYTE_ARRAY tags.
    /// </summary>
    byte ParseByte(ref int index)
    {
      byte value = m_data[index];
      index++;
      return value;
    }

    public ksMultiType(long value)
    {
      Long = value;
    }

    public ksMultiType(long[] value)
    {
      LongArray = value;
    }

    /// <summary>
    /// The long data, or 0 if not applicable.
    /// </summary>
    public long Long
    {
      get
      {
        return Get((Getter<long>)GetLong);
      }
      set
      {
        // Uses 8 bytes, the marshaled size of long.
        Set(value, (Setter<long>)Set, Types.LONG);
      }
    }

    /// <summary>
    /// The long array data, or null if not applicable.
    /// </summary>
    public long[] LongArray
    {
      get
      {
        return GetArray((Getter<long>)GetLong);
      }
      set
      {
        SetArray(value, (Setter<long>)Set, Types.LONG_ARRAY);
      }
    }

    public static implicit operator ksMultiType(long value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator long(ksMultiType value)
    {
      return value != null ? value.Long : 0;
    }

    public static implicit operator ksMultiType(long[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator long[](ksMultiType value)
    {
      return value != null ? value.LongArray : null;
    }

    /// <summary>
    /// Widening from int, uint and byte is exact; floats truncate toward zero, and strings parse
    /// with Int64.TryParse, giving 0 on failure.
    /// </summary>
    long GetLong(ref int index)
    {
      if (m_data.Length == 0) return 0;
      switch (m_type)
      {
        case Types.INT:
        case Types.INT_ARRAY:
          return Parse<int>(ref index);
        case Types.FLOAT:
        case Types.FLOAT_ARRAY:
          return (long)Parse<float>(ref index);
        case Types.STRING:
        case Types.STRING_ARRAY:
          long value;
          if (!System.Int64.TryParse(ParseString(ref index), out value))
          {
            return 0;
          }
          return value;
        case Types.BOOL:
        case Types.BOOL_ARRAY:
          return ParseBool(ref index) ? 1 : 0;
        case Types.UINT:
        case Types.UINT_ARRAY:
          return Parse<uint>(ref index);
        case Types.BYTE:
        case Types.BYTE_ARRAY:
          return ParseByte(ref index);
        case Types.LONG:
        case Types.LONG_ARRAY:
          return Parse<long>(ref index);
        default:
          return 0;
      }
    }

    public ksMultiType(ksVector3 value)
    {
      KSVector3 = value;
    }

    public ksMultiType(ksVector3[] value)
    {
      KSVector3Array = value;
    }

    /// <summary>
    /// The <see cref="ksVector3"/> data, or zero if not applicable.
    /// </summary>
    public ksVector3 KSVector3
    {
      get
      {
        // Reads the stored floats as a float array and depends on an implicit conversion to
        // ksVector3; the stored tag is FLOAT_ARRAY, not a vector type.
        return FloatArray;
      }
      set
      {
        // Stores the vector as a FLOAT_ARRAY through an implicit conversion to float[], so Type
        // afterwards reports FLOAT_ARRAY.
        FloatArray = value;
      }
    }

    /// <summary>
    /// The <see cref="ksVector3"/> array data, or null if not applicable.
    /// </summary>
    public ksVector3[] KSVector3Array
    {
      // Groups the flat floats three at a time, rounding the count up: 7 floats give 3 vectors,
      // the third holding only values[6] as its first component while the others keep a new
      // element's default.
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        ksVector3[] array = new ksVector3[(values.Length + 2) / 3];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 3;
          int index = i % 3;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        // Flattens each vector's components in index order 0, 1, 2 into one float array of 3n
        // values; a null array stores a null FLOAT_ARRAY.
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        float[] values = new float[value.Length * 3];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 3;
          int index = i % 3;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(ksVector3 value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksVector3(ksMultiType value)
    {
      return value != null ? value.KSVector3 : ksVector3.Zero;
    }

    public static implicit operator ksMultiType(ksVector3[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksVector3[](ksMultiType value)
    {
      return value != null ? value.KSVector3Array : null;
    }

    public ksMultiType(ksVector2 value)
    {
      KSVector2 = value;
    }

    public ksMultiType(ksVector2[] value)
    {
      KSVector2Array = value;
    }

    /// <summary>
    /// The <see cref="ksVector2"/> data, or zero if not applicable.
    /// </summary>
    public ksVector2 KSVector2
    {
      get
      {
        // Same FLOAT_ARRAY storage as KSVector3, with two floats per value.
        return FloatArray;
      }
      set
      {
        FloatArray = value;
      }
    }

    /// <summary>
    /// The <see cref="ksVector2"/> array data, or null if not applicable.
    /// </summary>
    public ksVector2[] KSVector2Array
    {
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        // Pairs floats two at a time, rounding up, so 5 floats give 3 vectors with the last
        // holding only its first component.
        ksVector2[] array = new ksVector2[(values.Length + 1) / 2];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 2;
          int index = i % 2;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        float[] values = new float[value.Length * 2];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 2;
          int index = i % 2;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(ksVector2 value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksVector2(ksMultiType value)
    {
      return value != null ? value.KSVector2 : ksVector2.Zero;
    }

    public static implicit operator ksMultiType(ksVector2[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksVector2[](ksMultiType value)
    {
      return value != null ? value.KSVector2Array : null;
    }

    public ksMultiType(ksQuaternion value)
    {
      KSQuaternion = value;
    }

    public ksMultiType(ksQuaternion[] value)
    {
      KSQuaternionArray = value;
    }

    /// <summary>
    /// The <see cref="ksQuaternion"/> data, or zero if not applicable.
    /// </summary>
    public ksQuaternion KSQuaternion
    {
      get
      {
        // Stored as a FLOAT_ARRAY of four floats in the ksQuaternion's index order.
        return FloatArray;
      }
      set
      {
        FloatArray = value;
      }
    }

    /// <summary>
    /// The <see cref="ksQuaternion"/> array data, or null if not applicable.
    /// </summary>
    public ksQuaternion[] KSQuaternionArray
    {
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        // Groups floats in fours, rounding up: 6 floats give 2 quaternions, the second with only
        // components 0 and 1 set.
        ksQuaternion[] array = new ksQuaternion[(values.Length + 3) / 4];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        float[] values = new float[value.Length * 4];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(ksQuaternion value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksQuaternion(ksMultiType value)
    {
      // A null reference converts to ksQuaternion.Identity, not to a zero value as the vector and
      // color conversions do.
      return value != null ? value.KSQuaternion : ksQuaternion.Identity;
    }

    public static implicit operator ksMultiType(ksQuaternion[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksQuaternion[](ksMultiType value)
    {
      return value != null ? value.KSQuaternionArray : null;
    }

    public ksMultiType(ksColor value)
    {
      KSColor = value;
    }

    public ksMultiType(ksColor[] value)
    {
      KSColorArray = value;
    }

    /// <summary>
    /// The <see cref="ksColor"/> data, or zero if not applicable.
    /// </summary>
    public ksColor KSColor
    {
      get
      {
        // Stored as a FLOAT_ARRAY of four floats in the ksColor's index order.
        return FloatArray;
      }
      set
      {
        FloatArray = value;
      }
    }

    /// <summary>
    /// The <see cref="ksColor"/> array data, or null if not applicable.
    /// </summary>
    public ksColor[] KSColorArray
    {
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        // Groups floats in fours like KSQuaternionArray, rounding the count up.
        ksColor[] array = new ksColor[(values.Length + 3) / 4];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        float[] values = new float[value.Length * 4];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(ksColor value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksColor(ksMultiType value)
    {
      return value != null ? value.KSColor : ksColor.Zero;
    }

    public static implicit operator ksMultiType(ksColor[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator ksColor[](ksMultiType value)
    {
      return value != null ? value.KSColorArray : null;
    }

    /// <summary>
    /// Requires identical tags, so INT 1 and LONG 1 compare unequal, then compares the decoded
    /// values for that tag. Array tags compare element by element with null equal only to null.
    /// UNDEFINED reaches the default case and never equals anything, itself included.
    /// </summary>
    public bool Equals(ksMultiType multiType)
    {
      if (multiType == null || multiType.Type != m_type)
        return false;

      switch (m_type)
      {
        case Types.INT:
          return Int == multiType.Int;
        case Types.FLOAT:
          // NaN == NaN is false in IEEE arithmetic, so the extra check lets two NaN floats compare
          // equal.
          return Float == multiType.Float || (Single.IsNaN(Float) && Single.IsNaN(multiType.Float));
        case Types.STRING:
          return String.Equals(multiType.String);
        case Types.BOOL:
          return Bool == multiType.Bool;
        case Types.UINT:
          return UInt == multiType.UInt;
        case Types.BYTE:
          return Byte == multiType.Byte;
        case Types.LONG:
          return Long == multiType.Long;
        case Types.INT_ARRAY:
          return CompareArrays(IntArray, multiType.IntArray);
        case Types.FLOAT_ARRAY:
          return CompareArrays(FloatArray, multiType.FloatArray);
        case Types.STRING_ARRAY:
          return CompareArrays(StringArray, multiType.StringArray);
        case Types.BOOL_ARRAY:
          return CompareArrays(BoolArray, multiType.BoolArray);
        case Types.UINT_ARRAY:
          return CompareArrays(UIntArray, multiType.UIntArray);
        case Types.BYTE_ARRAY:
          return CompareArrays(ByteArray, multiType.ByteArray);
        case Types.LONG_ARRAY:
          return CompareArrays(LongArray, multiType.LongArray);
        default:
          return false;
      }
    }
    
    /// <summary>
    /// Array tags print as "[a, b, c]", or "null" when ArrayLength is negative; every other tag,
    /// UNDEFINED included, formats the first value through GetString.
    /// </summary>
    public override string ToString()
    {
      switch (m_type)
      {
        case Types.INT_ARRAY:
          return ArrayToString(IntArray);
        case Types.FLOAT_ARRAY:
          return ArrayToString(FloatArray);
        case Types.STRING_ARRAY:
          return ArrayToString(StringArray);
        case Types.BOOL_ARRAY:
          return ArrayToString(BoolArray);
        case Types.UINT_ARRAY:
          return ArrayToString(UIntArray);
        case Types.BYTE_ARRAY:
          return ArrayToString(ByteArray);
        case Types.LONG_ARRAY:
          return ArrayToString(LongArray);
        default:
          return Get((Getter<string>)GetString);
      }
    }

    /// <summary>
    /// Initializes a <see cref="ksMultiType"/> from the specified <see cref="ksJSON"/>.
    /// </summary>
    public ksMultiType(ksJSON json, Types type)
    {
      // If the json is null then the ksMt will be undefined.
      if (json == null) return;

      // If a type wasn't specified then try to determine the type from the JSON.
      if (type == Types.UNDEFINED)
      {
        // Detection maps JSON integers to LONG and arrays to the array form of their first
        // element's type; an empty or unrecognised JSON value gives UNDEFINED, which matches no
        // case below and leaves the instance undefined.
        type = GetTypeFromJson(json);
      }

      switch (type)
      {
        case Types.BOOL:
          Bool = json.Bool;
          break;
        case Types.BOOL_ARRAY:
          // Every element is read through its Bool accessor regardless of its own JSON type, so a
          // mixed array follows the type detected from element 0.
          var bArray = new bool[json.Count];
          for (int i = 0; i < json.Count; ++i)
          {
            bArray[i] = json[i].Bool;
          }
          BoolArray = bArray;
          break;
        case Types.FLOAT:
          Float = json.Float;
          break;
        case Types.FLOAT_ARRAY:
          var fArray = new float[json.Count];
          for (int i = 0; i < json.Count; ++i)
          {
            fArray[i] = json[i].Float;
          }
          FloatArray = fArray;
          break;
        case Types.INT:
          Int = json.Int;
          break;
        case Types.INT_ARRAY:
          var iArray = new int[json.Count];
          for (int i = 0; i < json.Count; ++i)
          {
            iArray[i] = json[i].Int;
          }
          IntArray = iArray;
          break;
        case Types.STRING:
          String = json.String;
          break;
        case Types.STRING_ARRAY:
          var sArray = new string[json.Count];
          for (int i = 0; i < json.Count; ++i)
          {
            sArray[i] = json[i].String;
          }
          StringArray = sArray;
          break;
        case Types.UINT:
          UInt = (uint)Math.Max(0, json.UInt);
          break;
        case Types.UINT_ARRAY:
          var uArray = new uint[json.Count];
          for (int i = 0; i < json.Count; ++i)
          {
            uArray[i] = (uint)Math.Max(0, json[i].UInt);
          }
          UIntArray = uArray;
          break;
        case Types.BYTE:
          // Reads the int accessor and casts the result to byte.
          Byte = (byte)json.Int;
          break;
        case Types.BYTE_ARRAY:
          var yArray = new byte[json.Count];
          for (int i = 0; i < json.Count; ++i)
          {
            yArray[i] = (byte)json[i].Int;
          }
          ByteArray = yArray;
          break;
        case Types.LONG:
          Long = json.Long;
          break;
        case Types.LONG_ARRAY:
          var lArray = new long[json.Count];
          for (int i = 0; i < json.Count; ++i)
          {
            lArray[i] = json[i].Long;
          }
          LongArray = lArray;
          break;
      }
    }

    /// <summary>
    /// Initializes a <see cref="ksMultiType"/> from the specified <see cref="ksJSON"/>.
    /// </summary>
    public ksMultiType(ksJSON json) : this(json, Types.UNDEFINED)
    {
    }

    /// <summary>
    /// Serializes this ksMultiType into a json
    /// </summary>
    public ksJSON ToJSON()
    {
      // Scalar cases return the decoded value and depend on implicit conversions to ksJSON; BYTE
      // is widened to long and passed to the ksJSON constructor, and byte arrays serialize each
      // element as a long. UNDEFINED yields a default ksJSON.
      switch (m_type)
      {
        case Types.INT:
          return Int;
        case Types.FLOAT:
          return Float;
        case Types.STRING:
          return String;
        case Types.BOOL:
          return Bool;
        case Types.UINT:
          return UInt;
        case Types.BYTE:
          return new ksJSON((long)Byte);
        case Types.LONG:
          return Long;
        case Types.INT_ARRAY:
          return ToJSONArray(IntArray, value => value);
        case Types.FLOAT_ARRAY:
          return ToJSONArray(FloatArray, value => value);
        case Types.STRING_ARRAY:
          return ToJSONArray(StringArray, value => value);
        case Types.BOOL_ARRAY:
          return ToJSONArray(BoolArray, value => value);
        case Types.UINT_ARRAY:
          return ToJSONArray(UIntArray, value => value);
        case Types.BYTE_ARRAY:
          return ToJSONArray(ByteArray, value => (long)value);
        case Types.LONG_ARRAY:
          return ToJSONArray(LongArray, value => value);
        default:
          return new ksJSON();
      }
    }

    /// <summary>
    /// Maps a JSON value's own type to a scalar tag, or for an array recurses once into element 0
    /// with inArray set so the result becomes the array tag. A JSON integer gives LONG and an
    /// integer array gives LONG_ARRAY.
    /// </summary>
    Types GetTypeFromJson(ksJSON json, bool inArray = false)
    {
      Types type;
      switch (json.Type)
      {
        case ksJSON.Types.INT:
          type = Types.LONG;
          break;
        case ksJSON.Types.FLOAT:
          type = Types.FLOAT;
          break;
        case ksJSON.Types.STRING:
          type = Types.STRING;
          break;
        case ksJSON.Types.BOOL:
          type = Types.BOOL;
          break;
        case ksJSON.Types.ARRAY:
          // inArray stops recursion after one level: an empty array, or an array whose first
          // element is itself an array such as [[1], [2]], gives UNDEFINED.
          if (!inArray && json.Count > 0)
          {
            return GetTypeFromJson(json[0], true);
          }
          return Types.UNDEFINED;
        default:
          return Types.UNDEFINED;
      }
      // Setting the array flag turns each scalar type into its array form. For example, FLOAT 1
      // becomes 0x09, which is FLOAT_ARRAY. This relies on each array value being its scalar value
      // plus ARRAY_FLAG.
      if (inArray)
        type |= (Types)ARRAY_FLAG;
      return type;
    }
    
    /// <summary>
    /// A null array serializes as a default ksJSON rather than an empty array; otherwise each
    /// element passes through the serializer lambda, whose implicit conversion to ksJSON picks the
    /// JSON type.
    /// </summary>
    ksJSON ToJSONArray<T>(T[] array, JSONSerializer<T> serializer)
    {
      if (array == null) return new ksJSON();
      ksJSON json = new ksJSON(ksJSON.Types.ARRAY);
      foreach (T value in array)
      {
        json.Add(serializer(value));
      }
      return json;
    }

    /// <summary>
    /// Builds "[1, 2, 3]" by concatenation, formatting each element with its own ToString; a null
    /// array prints "null".
    /// </summary>
    string ArrayToString<T>(T[] array)
    {
      if (array == null) return "null";

      string value = "[";
      for (int i = 0; i < array.Length; ++i)
      {
        if (i > 0)
          value += ", ";

        value += array[i];
      }
      value += "]";

      return value;
    }

    /// <summary>
    /// Two nulls are equal and one null is not; otherwise SequenceEqual compares lengths and then
    /// elements with the default equality comparer.
    /// </summary>
    bool CompareArrays<T>(T[] array1, T[] array2)
    {
      if (array1 == null && array2 == null)
        return true;

      if (array1 == null || array2 == null)
        return false;
     
      return array1.SequenceEqual(array2);
    }

    /// <summary>
    /// Always starts at index 0, so scalar getters read the first stored element.
    /// </summary>
    T Get<T>(Getter<T> getter)
    {
      int index = 0;
      return getter(ref index);
    }

    /// <summary>
    /// Retags, marks the value as a single element, allocates a zeroed buffer of size bytes (the
    /// marshaled size of T when size is not positive) and writes the value from offset 0. The old
    /// buffer is replaced rather than reused, so an array previously obtained from Data no longer
    /// reflects the value. OnSet fires after the write, so handlers see the new state.
    /// </summary>
    void Set<T>(T value, Setter<T> setter, Types type, int size = 0)
    {
      m_type = type;
      m_arrayLength = 1;
      if (size <= 0)
      {
        size = Marshal.SizeOf(typeof(T));
      }
      m_data = new byte[size];
      int index = 0;
      setter(ref index, value);
      if (OnSet != null)
      {
        OnSet(this);
      }
    }

    /// <summary>
    /// Returns null when ArrayLength is negative; otherwise decodes ArrayLength elements in
    /// sequence, each getter call advancing the shared index past what it read. It relies on
    /// ArrayLength matching the buffer, so values assembled through the public Data and ArrayLength
    /// properties must keep them consistent.
    /// </summary>
    T[] GetArray<T>(Getter<T> getter)
    {
      if (m_arrayLength < 0)
        return null;

      T[] array = new T[m_arrayLength];
      int index = 0;

      for (int i = 0; i < array.Length; ++i)
      {
        array[i] = getter(ref index);
      }

      return array;
    }

    /// <summary>
    /// A null array stores ArrayLength -1 and an empty buffer but still sets the array tag.
    /// Otherwise size defaults to the marshaled size times the count (3 longs take 24 bytes), a
    /// given size is kept, and each element is written in order at a running index. OnSet fires in
    /// both cases.
    /// </summary>
    void SetArray<T>(T[] value, Setter<T> setter, Types type, int size = 0)
    {
      m_type = type;
      if (value == null)
      {
        m_arrayLength = -1;
        m_data = new byte[0];
      }
      else
      {
        m_arrayLength = value.Length;
        int index = 0;
        // For an empty array with no size given this leads to 0 bytes, so a zero-length array has
        // an empty buffer and ArrayLength 0, distinct from null's -1.
        if (size <= 0 && value.Length > 0)
        {
          size = Marshal.SizeOf(typeof(T)) * value.Length;
        }
        else
        {
          size = Math.Max(size, 0);
        }
        // The new buffer starts zeroed, so any unused trailing bits of packed bools are 0, since
        // SetBool changes only its own bit.
        m_data = new byte[size];

        for (int i = 0; i < value.Length; ++i)
        {
          setter(ref index, value[i]);
        }
      }
      if (OnSet != null)
      {
        OnSet(this);
      }
    }

    /// <summary>
    /// Writes the value's bytes at index through FixedDataWriter and advances index by
    /// Marshal.SizeOf(T): 4 for int, uint and float, 8 for long.
    /// </summary>
    void Set<T>(ref int index, T value) where T : struct
    {
      FixedDataWriter.WriteData<T>(m_data, m_data.Length, index, value);
      index += Marshal.SizeOf(typeof(T));
    }

    /// <summary>
    /// Counterpart of the struct Set: reads a T at index and advances by the same marshaled size,
    /// so values written in sequence read back in sequence.
    /// </summary>
    T Parse<T>(ref int index) where T : struct
    {
      T value = FixedDataParser.ParseFromBytes<T>(m_data, index);
      index += Marshal.SizeOf(typeof(T));
      return value;
    }

    /// <summary>
    /// BOOL and all array tags count as non-numeric, so the arithmetic operators reject them.
    /// </summary>
    static bool IsNumeric(Types t)
    {
      return t == Types.INT || t == Types.FLOAT || t == Types.UINT || t == Types.BYTE || t == Types.LONG;
    }

    /// <summary>
    /// Chooses the result tag for a binary operator: STRING with a numeric or STRING gives STRING,
    /// BYTE defers to the other side, INT with UINT widens to LONG, LONG with FLOAT gives FLOAT,
    /// and FLOAT wins over every numeric. The table is symmetric, so BYTE with INT and INT with
    /// BYTE both give INT. Other tags give UNDEFINED, which the operators turn into an
    /// ArithmeticException.
    /// </summary>
    static Types CombinedType(Types lhs, Types rhs)
    {
      // && binds tighter than ||, so the pair is rejected when either side is neither numeric nor
      // STRING.
      if (!IsNumeric(lhs) && lhs != Types.STRING || !IsNumeric(rhs) && rhs != Types.STRING)
      {
        return Types.UNDEFINED;
      }
      if (lhs == Types.STRING || rhs == Types.STRING)
      {
        return Types.STRING;
      }
      if (lhs == Types.BYTE)
      {
        return rhs;
      }
      // INT with INT, LONG or FLOAT returns rhs; only UINT needs widening to LONG, because neither
      // int nor uint holds the other's full range.
      if (lhs == Types.INT)
      {
        if (rhs == Types.UINT)
        {
          return Types.LONG;
        }
        if (rhs == Types.BYTE)
        {
          return lhs;
        }
        return rhs;
      }
      if (lhs == Types.UINT)
      {
        if (rhs == Types.INT)
        {
          return Types.LONG;
        }
        if (rhs == Types.BYTE)
        {
          return lhs;
        }
        return rhs;
      }
      // LONG with any integer type stays LONG; only FLOAT outranks it.
      if (lhs == Types.LONG)
      {
        if (rhs == Types.FLOAT)
        {
          return rhs;
        }
        return lhs;
      }
      if (lhs == Types.FLOAT)
      {
        return lhs;
      }
      return Types.UNDEFINED;
    }

    /// <summary>
    /// Concatenation with a string uses ToString, so an INT_ARRAY prints as "[1, 2]" and a null
    /// operand prints "null".
    /// </summary>
    public static string operator +(string lhs, ksMultiType rhs)
    {
      return lhs + (rhs != null ? rhs.ToString() : "null");
    }

    public static string operator +(ksMultiType lhs, string rhs)
    {
      return (lhs != null ? lhs.ToString() : "null") + rhs;
    }

    /// <summary>
    /// Decodes both operands as the combined type and returns a new instance through the implicit
    /// conversions, leaving both operands unchanged. INT 5 plus FLOAT 0.5 gives FLOAT 5.5, and
    /// STRING "a" plus INT 1 gives STRING "a1". Null operands throw NullReferenceException.
    /// </summary>
    public static ksMultiType operator +(ksMultiType lhs, ksMultiType rhs)
    {
      if (rhs == null || lhs == null)
      {
        throw new NullReferenceException();
      }
      switch (CombinedType(lhs.Type, rhs.Type))
      {
        case Types.BYTE:
          // Byte arithmetic runs in int and is cast back, keeping the low 8 bits in the default
          // unchecked context: 200 + 100 gives 44.
          return (byte)(lhs.Byte + rhs.Byte);
        case Types.INT:
          return lhs.Int + rhs.Int;
        case Types.UINT:
          return lhs.UInt + rhs.UInt;
        case Types.LONG:
          return lhs.Long + rhs.Long;
        case Types.FLOAT:
          return lhs.Float + rhs.Float;
        case Types.STRING:
          return lhs.String + rhs.String;
        default:
          throw new ArithmeticException("Incompatible types.  Cannot add types " + lhs.Type + " and " + rhs.Type);
      }
    }

    /// <summary>
    /// STRING falls to the default case, so only + accepts strings. UINT results below zero wrap in
    /// the default unchecked context, so UINT 1 minus UINT 2 gives 4294967295.
    /// </summary>
    public static ksMultiType operator -(ksMultiType lhs, ksMultiType rhs)
    {
      if (rhs == null || lhs == null)
      {
        throw new NullReferenceException();
      }
      switch (CombinedType(lhs.Type, rhs.Type))
      {
        case Types.BYTE:
          return (byte)(lhs.Byte - rhs.Byte);
        case Types.INT:
          return lhs.Int - rhs.Int;
        case Types.UINT:
          return lhs.UInt - rhs.UInt;
        case Types.LONG:
          return lhs.Long - rhs.Long;
        case Types.FLOAT:
          return lhs.Float - rhs.Float;
        default:
          throw new ArithmeticException("Incompatible types.  Cannot subtract types " + lhs.Type + " and " + rhs.Type);
      }
    }

    public static ksMultiType operator *(ksMultiType lhs, ksMultiType rhs)
    {
      if (rhs == null || lhs == null)
      {
        throw new NullReferenceException();
      }
      switch (CombinedType(lhs.Type, rhs.Type))
      {
        case Types.BYTE:
          return (byte)(lhs.Byte*rhs.Byte);
        case Types.INT:
          return lhs.Int*rhs.Int;
        case Types.UINT:
          return lhs.UInt*rhs.UInt;
        case Types.LONG:
          return lhs.Long*rhs.Long;
        case Types.FLOAT:
          return lhs.Float*rhs.Float;
        default:
          throw new ArithmeticException("Incompatible types.  Cannot multiply types " + lhs.Type + " and " + rhs.Type);
      }
    }

    /// <summary>
    /// Integer tags divide with truncation toward zero and throw DivideByZeroException on a zero
    /// divisor, while FLOAT gives infinity or NaN. INT 7 / INT 2 is INT 3, but INT 7 / FLOAT 2 is
    /// FLOAT 3.5.
    /// </summary>
    public static ksMultiType operator /(ksMultiType lhs, ksMultiType rhs)
    {
      if (rhs == null || lhs == null)
      {
        throw new NullReferenceException();
      }
      switch (CombinedType(lhs.Type, rhs.Type))
      {
        case Types.BYTE: 
          return (byte)(lhs.Byte/rhs.Byte);
        case Types.INT:
          return lhs.Int/rhs.Int;
        case Types.UINT: 
          return lhs.UInt/rhs.UInt;
        case Types.LONG:
          return lhs.Long/rhs.Long;
        case Types.FLOAT:
          return lhs.Float/rhs.Float;
        default:
          throw new ArithmeticException("Incompatible types.  Cannot divide types " + lhs.Type + " by " + rhs.Type);
      }
    }

    /// <summary>
    /// Follows C# remainder rules, where the sign follows the dividend: INT -7 % INT 3 is INT -1.
    /// </summary>
    public static ksMultiType operator %(ksMultiType lhs, ksMultiType rhs)
    {
      if (rhs == null || lhs == null)
      {
        throw new NullReferenceException();
      }
      switch (CombinedType(lhs.Type, rhs.Type))
      {
        case Types.BYTE:
          return (byte)(lhs.Byte % rhs.Byte);
        case Types.INT:
          return lhs.Int % rhs.Int;
        case Types.UINT:
          return lhs.UInt % rhs.UInt;
        case Types.LONG:
          return lhs.Long % rhs.Long;
        case Types.FLOAT:
          return lhs.Float % rhs.Float;
        default:
          throw new ArithmeticException("Incompatible types.  Cannot multiply types " + lhs.Type + " and " + rhs.Type);
      }
    }

    /// <summary>
    /// Returns a new instance one greater with the same tag; 'x++' then rebinds x to it, so other
    /// references to the old instance keep the old value. BYTE 255 wraps to 0 in the default
    /// unchecked context, and non-numeric tags throw.
    /// </summary>
    public static ksMultiType operator ++(ksMultiType operand)
    {
      if (operand == null)
      {
        throw new NullReferenceException();
      }
      switch (operand.Type)
      {
        case Types.BYTE:
          return (byte)(operand.Byte + 1);
        case Types.INT:
          return operand.Int + 1;
        case Types.UINT:
          return operand.UInt + 1U;
        case Types.LONG:
          return operand.Long + 1L;
        case Types.FLOAT:
          return operand.Float + 1F;
        default:
          throw new ArithmeticException("Invalid type.  Cannot increment type " + operand.Type);
      }
    }

    /// <summary>
    /// Mirror of ++: BYTE 0 and UINT 0 wrap to their maximum in the default unchecked context, and
    /// non-numeric tags throw.
    /// </summary>
    public static ksMultiType operator --(ksMultiType operand)
    {
      if (operand == null)
      {
        throw new NullReferenceException();
      }
      switch (operand.Type)
      {
        case Types.BYTE:
          return (byte)(operand.Byte - 1);
        case Types.INT:
          return operand.Int - 1;
        case Types.UINT:
          return operand.UInt - 1U;
        case Types.LONG:
          return operand.Long - 1L;
        case Types.FLOAT:
          return operand.Float - 1F;
        default:
          throw new ArithmeticException("Invalid type.  Cannot increment type " + operand.Type);
      }
    }

    /// <summary>
    /// Registers Unity's Vector3, Vector2, Quaternion and Color, and their arrays, in the shared
    /// Initialize and Convert tables; each entry routes through the matching property, which stores
    /// a FLOAT_ARRAY. The static UnityExtender field creates it during type initialization.
    /// </summary>
    internal class MultiTypeUnityExtender
    {
      public MultiTypeUnityExtender()
      {
        ksMultiType.Initialize[typeof(Vector3)] = delegate(ksMultiType multiType, object value)
        {
          multiType.Vector3 = (Vector3)value;
        };

        ksMultiType.Initialize[typeof(Vector3[])] = delegate(ksMultiType multiType, object value)
        {
          multiType.Vector3Array = (Vector3[])value;
        };

        ksMultiType.Convert[typeof(Vector3)] = delegate(ksMultiType multiType)
        {
          return multiType.Vector3;
        };

        ksMultiType.Convert[typeof(Vector3[])] = delegate(ksMultiType multiType)
        {
          return multiType.Vector3Array;
        };

        ksMultiType.Initialize[typeof(Vector2)] = delegate(ksMultiType multiType, object value)
        {
          multiType.Vector2 = (Vector2)value;
        };

        ksMultiType.Initialize[typeof(Vector2[])] = delegate(ksMultiType multiType, object value)
        {
          multiType.Vector2Array = (Vector2[])value;
        };

        ksMultiType.Convert[typeof(Vector2)] = delegate(ksMultiType multiType)
        {
          return multiType.Vector2;
        };

        ksMultiType.Convert[typeof(Vector2[])] = delegate(ksMultiType multiType)
        {
          return multiType.Vector2Array;
        };

        ksMultiType.Initialize[typeof(Quaternion)] = delegate(ksMultiType multiType, object value)
        {
          multiType.Quaternion = (Quaternion)value;
        };

        ksMultiType.Initialize[typeof(Quaternion[])] = delegate(ksMultiType multiType, object value)
        {
          multiType.QuaternionArray = (Quaternion[])value;
        };

        ksMultiType.Convert[typeof(Quaternion)] = delegate(ksMultiType multiType)
        {
          return multiType.Quaternion;
        };

        ksMultiType.Convert[typeof(Quaternion[])] = delegate(ksMultiType multiType)
        {
          return multiType.QuaternionArray;
        };

        ksMultiType.Initialize[typeof(Color)] = delegate(ksMultiType multiType, object value)
        {
          multiType.Color = (Color)value;
        };

        ksMultiType.Initialize[typeof(Color[])] = delegate(ksMultiType multiType, object value)
        {
          multiType.ColorArray = (Color[])value;
        };

        ksMultiType.Convert[typeof(Color)] = delegate(ksMultiType multiType)
        {
          return multiType.Color;
        };

        ksMultiType.Convert[typeof(Color[])] = delegate(ksMultiType multiType)
        {
          return multiType.ColorArray;
        };
      }
    }

    public ksMultiType(Vector3 value)
    {
      // Writes x, y and z directly as a three-element FLOAT_ARRAY.
      FloatArray = new[] { value.x, value.y, value.z };
    }
    
    public ksMultiType(Vector3[] value)
    {
      Vector3Array = value;
    }

    /// <summary>
    /// The <see cref="Vector3"/> data, or zero if not applicable.
    /// </summary>
    public Vector3 Vector3
    {
      get
      {
        // Goes through KSVector3 and depends on implicit conversions between ksVector3 and
        // Vector3; the data stays a FLOAT_ARRAY.
        return KSVector3;
      }
      set
      {
        KSVector3 = value;
      }
    }

    /// <summary>
    /// The <see cref="Vector3"/> array data, or null if not applicable.
    /// </summary>
    public Vector3[] Vector3Array
    {
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        // Uses Unity's component indexer with the same three-float grouping and round-up as
        // KSVector3Array, so 4 floats give 2 vectors, the second with only x set.
        Vector3[] array = new Vector3[(values.Length + 2) / 3];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 3;
          int index = i % 3;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        // Flattens x, y, z per vector through Unity's indexer, so [(1,2,3), (4,5,6)] stores the
        // six floats 1 to 6 in order.
        float[] values = new float[value.Length * 3];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 3;
          int index = i % 3;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(Vector3 value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Vector3(ksMultiType value)
    {
      return value != null ? value.Vector3 : Vector3.zero;
    }

    public static implicit operator ksMultiType(Vector3[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Vector3[](ksMultiType value)
    {
      return value != null ? value.Vector3Array : null;
    }

    public ksMultiType(Vector2 value)
    {
      // Writes x and y directly as a two-element FLOAT_ARRAY.
      FloatArray = new[] { value.x, value.y };
    }
    
    public ksMultiType(Vector2[] value)
    {
      Vector2Array = value;
    }

    /// <summary>
    /// The <see cref="Vector2"/> data, or zero if not applicable.
    /// </summary>
    public Vector2 Vector2
    {
      get
      {
        return KSVector2;
      }
      set
      {
        KSVector2 = value;
      }
    }
    
    /// <summary>
    /// The <see cref="Vector2"/> array data, or null if not applicable.
    /// </summary>
    public Vector2[] Vector2Array
    {
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        // Two floats per vector through indexer 0 = x and 1 = y; an odd count leaves the last
        // vector's y at 0.
        Vector2[] array = new Vector2[(values.Length + 1) / 2];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 2;
          int index = i % 2;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        float[] values = new float[value.Length * 2];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 2;
          int index = i % 2;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(Vector2 value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Vector2(ksMultiType value)
    {
      return value != null ? value.Vector2 : Vector2.zero;
    }

    public static implicit operator ksMultiType(Vector2[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Vector2[](ksMultiType value)
    {
      return value != null ? value.Vector2Array : null;
    }

    public ksMultiType(Quaternion value)
    {
      // Stores x, y, z, w in that order, matching Unity's indexer order that QuaternionArray uses.
      FloatArray = new[] { value.x, value.y, value.z, value.w };
    }
    
    public ksMultiType(Quaternion[] value)
    {
      QuaternionArray = value;
    }

    /// <summary>
    /// The <see cref="Quaternion"/> data, or zero if not applicable.
    /// </summary>
    public Quaternion Quaternion
    {
      get
      {
        return KSQuaternion;
      }
      set
      {
        KSQuaternion = value;
      }
    }

    /// <summary>
    /// The <see cref="Quaternion"/> array data, or null if not applicable.
    /// </summary>
    public Quaternion[] QuaternionArray
    {
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        // An incomplete final group leaves the remaining components of a default Quaternion, which
        // is all zeros rather than identity.
        Quaternion[] array = new Quaternion[(values.Length + 3) / 4];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        float[] values = new float[value.Length * 4];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(Quaternion value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Quaternion(ksMultiType value)
    {
      // A null reference converts to Quaternion.identity.
      return value != null ? value.Quaternion : Quaternion.identity;
    }

    public static implicit operator ksMultiType(Quaternion[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Quaternion[](ksMultiType value)
    {
      return value != null ? value.QuaternionArray : null;
    }

    public ksMultiType(Color value)
    {
      // Stores r, g, b, a in that order, matching Unity's Color indexer order that ColorArray
      // uses.
      FloatArray = new[] { value.r, value.g, value.b, value.a };
    }
    
    public ksMultiType(Color[] value)
    {
      ColorArray = value;
    }

    /// <summary>
    /// The <see cref="Color"/> data, or zero if not applicable.
    /// </summary>
    public Color Color
    {
      get
      {
        return KSColor;
      }
      set
      {
        KSColor = value;
      }
    }

    /// <summary>
    /// The <see cref="Color"/> array data, or null if not applicable.
    /// </summary>
    public Color[] ColorArray
    {
      get
      {
        float[] values = FloatArray;
        if (values == null) return null;
        // Groups in fours like QuaternionArray; a short last group leaves the remaining channels
        // at 0, so a missing alpha reads as fully transparent.
        Color[] array = new Color[(values.Length + 3) / 4];

        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          array[arrayIndex][index] = values[i];
        }

        return array;
      }
      set
      {
        if (value == null)
        {
          FloatArray = null;
          return;
        }
        float[] values = new float[value.Length * 4];
        for (int i = 0; i < values.Length; ++i)
        {
          int arrayIndex = i / 4;
          int index = i % 4;
          values[i] = value[arrayIndex][index];
        }
        FloatArray = values;
      }
    }

    public static implicit operator ksMultiType(Color value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Color(ksMultiType value)
    {
      // A null reference converts to Color.clear, with all channels zero.
      return value != null ? value.Color : Color.clear;
    }

    public static implicit operator ksMultiType(Color[] value)
    {
      return new ksMultiType(value);
    }

    public static implicit operator Color[](ksMultiType value)
    {
      return value != null ? value.ColorArray : null;
    }
  }
}
