/*
 * Represents one JSON value whose m_type tag says which backing field (string, double, long, bool,
 * list or dictionary) holds its data. Setters overwrite the tag, so a node can change kind in
 * place, and the numeric getters convert between INT and FLOAT storage. Vectors, quaternions and
 * colours are stored as arrays of float nodes. Implicit conversions in both directions let plain
 * values and Unity types be assigned or read directly, and a null ksJSON reads as zero, identity,
 * false or null. Parsing and printing go to static parser and printer instances, while Add and
 * SetField turn the node into an array or object.
 */
using System;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	public class ksJSON
	{
		/// <summary>
		/// Text of the literal tokens, including spellings for non-finite floats.
		/// </summary>
		internal class Literals
		{
			public const string NULL = "null";

			public const string TRUE = "true";

			public const string FALSE = "false";

			public const string INFINITY = "Infinity";

			public const string NEG_INFINITY = "NegInfinity";

			public const string NAN = "NaN";
		}

		public enum Types
		{
			NULL,
			STRING,
			FLOAT,
			INT,
			BOOL,
			OBJECT,
			ARRAY
		}

		/// <summary>
		/// Lets the generic GetField turn a found field into the caller's type through one of the
		/// implicit conversions.
		/// </summary>
		private delegate T Getter<T>(ksJSON json);

		/// <summary>
		/// Static, so every ksJSON shares one parser and one printer.
		/// </summary>
		private static JSONParser m_parser = JSONParser.Instance;

		private static JSONPrinter m_printer = JSONPrinter.Instance;

		/// <summary>
		/// Defaults to NULL, the enum's first member, so new ksJSON() is a null value.
		/// </summary>
		private Types m_type;

		private List<ksJSON> m_list;

		/// <summary>
		/// Read-only wrappers created on first use by Array and Fields.
		/// </summary>
		private ksConstList<ksJSON> m_constList;

		private Dictionary<string, ksJSON> m_fields;

		private ksConstMap<string, ksJSON> m_constFields;

		private string m_string;

		private double m_double;

		private long m_long;

		private bool m_bool;

		public bool IsNull
		{
			get
			{
				return m_type == Types.NULL;
			}
		}

		public bool IsString
		{
			get
			{
				return m_type == Types.STRING;
			}
		}

		public bool IsFloat
		{
			get
			{
				return m_type == Types.FLOAT;
			}
		}

		public bool IsInt
		{
			get
			{
				return m_type == Types.INT;
			}
		}

		public bool IsBool
		{
			get
			{
				return m_type == Types.BOOL;
			}
		}

		public bool IsArray
		{
			get
			{
				return m_type == Types.ARRAY;
			}
		}

		public bool IsObject
		{
			get
			{
				return m_type == Types.OBJECT;
			}
		}

		public bool IsNumber
		{
			get
			{
				return m_type == Types.FLOAT || m_type == Types.INT;
			}
		}

		public bool IsContainer
		{
			get
			{
				return m_type == Types.ARRAY || m_type == Types.OBJECT;
			}
		}

		/// <summary>
		/// Changing the tag never clears the other backing fields, and a container is created only
		/// if missing. So an array [1, 2] switched to OBJECT and back to ARRAY still holds [1, 2].
		/// </summary>
		public Types Type
		{
			get
			{
				return m_type;
			}
			set
			{
				m_type = value;
				switch (value)
				{
				case Types.ARRAY:
					if (m_list == null)
					{
						m_list = new List<ksJSON>();
					}
					break;
				case Types.OBJECT:
					if (m_fields == null)
					{
						m_fields = new Dictionary<string, ksJSON>();
					}
					break;
				}
			}
		}

		/// <summary>
		/// Null and scalar nodes report 0.
		/// </summary>
		public int Count
		{
			get
			{
				if (IsObject)
				{
					return m_fields.Count;
				}
				if (IsArray)
				{
					return m_list.Count;
				}
				return 0;
			}
		}

		/// <summary>
		/// The read-only wrapper is created once over m_list; the Vector, Quaternion and Color
		/// setters replace m_list and drop the wrapper, so the next read wraps the new list.
		/// </summary>
		public ksConstList<ksJSON> Array
		{
			get
			{
				if (m_constList == null)
				{
					if (m_list == null)
					{
						m_list = new List<ksJSON>();
					}
					m_constList = new ksConstList<ksJSON>(m_list);
				}
				return m_constList;
			}
		}

		/// <summary>
		/// m_fields is only ever created when null and never replaced, so this one wrapper keeps
		/// showing the live dictionary.
		/// </summary>
		public ksConstMap<string, ksJSON> Fields
		{
			get
			{
				if (m_constFields == null)
				{
					if (m_fields == null)
					{
						m_fields = new Dictionary<string, ksJSON>();
					}
					m_constFields = new ksConstMap<string, ksJSON>(m_fields);
				}
				return m_constFields;
			}
		}

		public ksJSON this[int index]
		{
			// Throws unless the node is an array; an index out of range fails inside the List
			// indexer.
			get
			{
				if (!IsArray)
				{
					throw new Exception("JSON is not an array");
				}
				return m_list[index];
			}
			// Turns a non-array into an array first. Indices outside the current range are
			// silently ignored, so this cannot append; use Add. A null value is stored as a NULL
			// node.
			set
			{
				if (!IsArray)
				{
					Type = Types.ARRAY;
				}
				if (index >= 0 && index < m_list.Count)
				{
					m_list[index] = ((value == null) ? new ksJSON() : value);
				}
			}
		}

		/// <summary>
		/// Reading throws if the node is not an object or lacks the field; writing turns the node
		/// into an object.
		/// </summary>
		public ksJSON this[string name]
		{
			get
			{
				return GetField(name);
			}
			set
			{
				SetField(name, value);
			}
		}

		public ksJSON()
		{
		}

		/// <summary>
		/// Creates the container for ARRAY and OBJECT; other types start with default backing
		/// values.
		/// </summary>
		public ksJSON(Types type)
		{
			m_type = type;
			switch (type)
			{
			case Types.ARRAY:
				m_list = new List<ksJSON>();
				break;
			case Types.OBJECT:
				m_fields = new Dictionary<string, ksJSON>();
				break;
			}
		}

		public string String
		{
			// NULL gives null and STRING gives the text. Bools and numbers use their ToString, so
			// true gives "True". Arrays and objects return pretty printed JSON with NaN allowed.
			get
			{
				Types type = m_type;
				switch (type)
				{
				case Types.NULL:
					return null;
				case Types.STRING:
					return m_string;
				default:
					switch (type)
					{
					case Types.BOOL:
						return m_bool.ToString();
					case Types.FLOAT:
						return m_double.ToString();
					case Types.INT:
						return m_long.ToString();
					default:
						return Print(true, true);
					}
				}
			}
			// Assigning null makes the node NULL rather than a string node.
			set
			{
				m_string = value;
				m_type = ((value == null) ? Types.NULL : Types.STRING);
			}
		}

		public ksJSON(string value)
		{
			String = value;
		}

		public static implicit operator ksJSON(string value)
		{
			return new ksJSON(value);
		}

		public static implicit operator string(ksJSON json)
		{
			if (json != null)
			{
				return json.String;
			}
			return null;
		}

		/// <summary>
		/// Leaves field unchanged and returns false when the node is not an object or lacks the
		/// name; the other typed overloads behave the same way.
		/// </summary>
		public bool GetField(string name, ref string field)
		{
			return GetField<string>(name, ref field, (ksJSON value) => (string)value);
		}

		public double Double
		{
			// INT is converted to double. Any other non-FLOAT type returns whatever m_double
			// holds, which is 0 after Clear or construction.
			get
			{
				if (IsInt)
				{
					return (double)m_long;
				}
				return m_double;
			}
			set
			{
				m_double = value;
				m_type = Types.FLOAT;
			}
		}

		public ksJSON(double value)
		{
			Double = value;
		}

		public static implicit operator ksJSON(double value)
		{
			return new ksJSON(value);
		}

		public static implicit operator double(ksJSON json)
		{
			if (json != null)
			{
				return json.Double;
			}
			return 0.0;
		}

		public bool GetField(string name, ref double field)
		{
			return GetField<double>(name, ref field, (ksJSON value) => (double)value);
		}

		public long Long
		{
			// A FLOAT is cast to long, which cuts toward zero: 2.9 gives 2 and -2.9 gives -2.
			get
			{
				if (IsFloat)
				{
					return (long)m_double;
				}
				return m_long;
			}
			set
			{
				m_long = value;
				m_type = Types.INT;
			}
		}

		public ksJSON(long value)
		{
			Long = value;
		}

		public static implicit operator ksJSON(long value)
		{
			return new ksJSON(value);
		}

		public static implicit operator long(ksJSON json)
		{
			if (json != null)
			{
				return json.Long;
			}
			return 0L;
		}

		public bool GetField(string name, ref long field)
		{
			return GetField<long>(name, ref field, (ksJSON value) => (long)value);
		}

		public bool Bool
		{
			// No conversion is done: a non-BOOL node returns m_bool, which is false unless the
			// node was once a bool.
			get
			{
				return m_bool;
			}
			set
			{
				m_bool = value;
				m_type = Types.BOOL;
			}
		}

		public ksJSON(bool value)
		{
			Bool = value;
		}

		public static implicit operator ksJSON(bool value)
		{
			return new ksJSON(value);
		}

		public static implicit operator bool(ksJSON json)
		{
			return json != null && json.Bool;
		}

		public bool GetField(string name, ref bool field)
		{
			return GetField<bool>(name, ref field, (ksJSON value) => (bool)value);
		}

		public int Int
		{
			// A FLOAT is cast to int, which cuts toward zero. The setter stores the value as INT
			// through Long.
			get
			{
				if (IsFloat)
				{
					return (int)m_double;
				}
				return (int)m_long;
			}
			set
			{
				Long = (long)value;
			}
		}

		public ksJSON(int value)
		{
			Int = value;
		}

		public static implicit operator ksJSON(int value)
		{
			return new ksJSON(value);
		}

		public static implicit operator int(ksJSON json)
		{
			if (json != null)
			{
				return json.Int;
			}
			return 0;
		}

		public bool GetField(string name, ref int field)
		{
			return GetField<int>(name, ref field, (ksJSON value) => (int)value);
		}

		public uint UInt
		{
			get
			{
				if (IsFloat)
				{
					return (uint)m_double;
				}
				return (uint)m_long;
			}
			// Widening to long keeps values above int.MaxValue positive; for example 4000000000 is
			// stored as INT 4000000000.
			set
			{
				Long = (long)value;
			}
		}

		public ksJSON(uint value)
		{
			UInt = value;
		}

		public static implicit operator ksJSON(uint value)
		{
			return new ksJSON(value);
		}

		public static implicit operator uint(ksJSON json)
		{
			if (json != null)
			{
				return json.UInt;
			}
			return 0u;
		}

		public bool GetField(string name, ref uint field)
		{
			return GetField<uint>(name, ref field, (ksJSON value) => (uint)value);
		}

		public float Float
		{
			get
			{
				if (IsInt)
				{
					return (float)(double)m_long;
				}
				return (float)m_double;
			}
			set
			{
				// Widened to double, so Float and Double share m_double.
				m_double = (double)value;
				m_type = Types.FLOAT;
			}
		}

		public ksJSON(float value)
		{
			Float = value;
		}

		public static implicit operator ksJSON(float value)
		{
			return new ksJSON(value);
		}

		public static implicit operator float(ksJSON json)
		{
			if (json != null)
			{
				return json.Float;
			}
			return 0f;
		}

		public bool GetField(string name, ref float field)
		{
			return GetField<float>(name, ref field, (ksJSON value) => (float)value);
		}

		public ksVector2 Vector2
		{
			// Reads at most the first two elements as floats. Missing elements stay 0, extra ones
			// are ignored, and a non-array gives zero; for example [1] gives (1, 0).
			get
			{
				ksVector2 result = ksVector2.Zero;
				if (IsArray)
				{
					int count = Math.Min(m_list.Count, 2);
					for (int i = 0; i < count; i++)
					{
						result[i] = (float)m_list[i];
					}
				}
				return result;
			}
			set
			{
				m_type = Types.ARRAY;
				m_list = new List<ksJSON>();
				m_constList = null;
				// Each component becomes a FLOAT node through the implicit float conversion.
				m_list.Add(value.X);
				m_list.Add(value.Y);
			}
		}

		public ksJSON(ksVector2 value)
		{
			Vector2 = value;
		}

		public static implicit operator ksJSON(ksVector2 value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksVector2(ksJSON json)
		{
			if (json != null)
			{
				return json.Vector2;
			}
			return ksVector2.Zero;
		}

		public bool GetField(string name, ref ksVector2 field)
		{
			return GetField<ksVector2>(name, ref field, (ksJSON value) => (ksVector2)value);
		}

		public ksVector3 Vector3
		{
			get
			{
				ksVector3 result = ksVector3.Zero;
				if (IsArray)
				{
					int count = Math.Min(m_list.Count, 3);
					for (int i = 0; i < count; i++)
					{
						result[i] = (float)m_list[i];
					}
				}
				return result;
			}
			set
			{
				m_type = Types.ARRAY;
				m_list = new List<ksJSON>();
				m_constList = null;
				m_list.Add(value.X);
				m_list.Add(value.Y);
				m_list.Add(value.Z);
			}
		}

		public ksJSON(ksVector3 value)
		{
			Vector3 = value;
		}

		public static implicit operator ksJSON(ksVector3 value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksVector3(ksJSON json)
		{
			if (json != null)
			{
				return json.Vector3;
			}
			return ksVector3.Zero;
		}

		public bool GetField(string name, ref ksVector3 field)
		{
			return GetField<ksVector3>(name, ref field, (ksJSON value) => (ksVector3)value);
		}

		public ksQuaternion Quaternion
		{
			get
			{
				// Missing elements keep the values of ksQuaternion.Identity, and only the first
				// four elements are read, in list order.
				ksQuaternion result = ksQuaternion.Identity;
				if (IsArray)
				{
					int count = Math.Min(m_list.Count, 4);
					for (int i = 0; i < count; i++)
					{
						result[i] = (float)m_list[i];
					}
				}
				return result;
			}
			set
			{
				m_type = Types.ARRAY;
				m_list = new List<ksJSON>();
				m_constList = null;
				m_list.Add(value.X);
				m_list.Add(value.Y);
				m_list.Add(value.Z);
				m_list.Add(value.W);
			}
		}

		public ksJSON(ksQuaternion value)
		{
			Quaternion = value;
		}

		public static implicit operator ksJSON(ksQuaternion value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksQuaternion(ksJSON json)
		{
			if (json != null)
			{
				return json.Quaternion;
			}
			return ksQuaternion.Identity;
		}

		public bool GetField(string name, ref ksQuaternion field)
		{
			return GetField<ksQuaternion>(name, ref field, (ksJSON value) => (ksQuaternion)value);
		}

		public ksColor Color
		{
			get
			{
				// Starts from ksColor.Zero and fills up to four elements through the indexer in
				// list order.
				ksColor result = ksColor.Zero;
				if (IsArray)
				{
					int count = Math.Min(m_list.Count, 4);
					for (int i = 0; i < count; i++)
					{
						result[i] = (float)m_list[i];
					}
				}
				return result;
			}
			set
			{
				m_type = Types.ARRAY;
				m_list = new List<ksJSON>();
				m_constList = null;
				// Written in R, G, B, A order, which the getter reads back by index.
				m_list.Add(value.R);
				m_list.Add(value.G);
				m_list.Add(value.B);
				m_list.Add(value.A);
			}
		}

		public ksJSON(ksColor value)
		{
			Color = value;
		}

		public static implicit operator ksJSON(ksColor value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksColor(ksJSON json)
		{
			if (json != null)
			{
				return json.Color;
			}
			return ksColor.Zero;
		}

		public bool GetField(string name, ref ksColor field)
		{
			return GetField<ksColor>(name, ref field, (ksJSON value) => (ksColor)value);
		}

		/// <summary>
		/// A null value becomes a NULL node. A non-array node is turned into an array but keeps any
		/// list it held earlier, so those elements reappear before the new one.
		/// </summary>
		public void Add(ksJSON value)
		{
			if (value == null)
			{
				value = new ksJSON();
			}
			if (!IsArray)
			{
				m_type = Types.ARRAY;
				if (m_list == null)
				{
					m_list = new List<ksJSON>();
				}
			}
			m_list.Add(value);
		}

		/// <summary>
		/// An existing field with the same name is replaced. A non-object node keeps any dictionary
		/// it held earlier.
		/// </summary>
		public void SetField(string name, ksJSON value)
		{
			if (value == null)
			{
				value = new ksJSON();
			}
			if (!IsObject)
			{
				if (m_fields == null)
				{
					m_fields = new Dictionary<string, ksJSON>();
				}
				m_type = Types.OBJECT;
			}
			m_fields[name] = value;
		}

		/// <summary>
		/// Strict form: throws a plain Exception for a non-object and KeyNotFoundException for a
		/// missing name.
		/// </summary>
		public ksJSON GetField(string name)
		{
			if (!IsObject)
			{
				throw new Exception("JSON is not an object");
			}
			ksJSON result;
			if (!m_fields.TryGetValue(name, out result))
			{
				throw new KeyNotFoundException("Field " + name + " is not in the JSON object");
			}
			return result;
		}

		/// <summary>
		/// Lenient form: returns defaultValue, which may be null, for a non-object or a missing
		/// name.
		/// </summary>
		public ksJSON GetField(string name, ksJSON defaultValue)
		{
			ksJSON result;
			if (!IsObject || !m_fields.TryGetValue(name, out result))
			{
				return defaultValue;
			}
			return result;
		}

		public bool GetField(string name, ref ksJSON field)
		{
			return GetField<ksJSON>(name, ref field, (ksJSON value) => value);
		}

		/// <summary>
		/// Writes field and returns true only when the name is found; the getter does the
		/// conversion.
		/// </summary>
		private bool GetField<T>(string name, ref T field, ksJSON.Getter<T> getter)
		{
			ksJSON arg;
			if (IsObject && m_fields.TryGetValue(name, out arg))
			{
				field = getter(arg);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Turns a non-object into an object before removing, so calling this on an array or scalar
		/// leaves an object node and returns false unless an earlier dictionary held the name.
		/// </summary>
		public bool RemoveField(string name)
		{
			if (!IsObject)
			{
				if (m_fields == null)
				{
					m_fields = new Dictionary<string, ksJSON>();
				}
				m_type = Types.OBJECT;
			}
			return m_fields.Remove(name);
		}

		public bool HasField(string name)
		{
			return IsObject && m_fields.ContainsKey(name);
		}

		/// <summary>
		/// False for any non-object. An object with an empty names list gives true.
		/// </summary>
		public bool HasFields(params string[] names)
		{
			if (!IsObject)
			{
				return false;
			}
			int i = 0;
			int count = names.Length;
			while (i < count)
			{
				if (!m_fields.ContainsKey(names[i]))
				{
					return false;
				}
				i++;
			}
			return true;
		}

		/// <summary>
		/// Empties the containers in place rather than dropping them, so wrappers from Array and
		/// Fields stay bound, then resets the tag to NULL.
		/// </summary>
		public void Clear()
		{
			if (m_list != null)
			{
				m_list.Clear();
			}
			if (m_fields != null)
			{
				m_fields.Clear();
			}
			m_string = null;
			m_double = 0.0;
			m_long = 0L;
			m_bool = false;
			m_type = Types.NULL;
		}

		/// <summary>
		/// Same as String, so a NULL node gives null.
		/// </summary>
		public override string ToString()
		{
			return String;
		}

		public static ksJSON Parse(string str)
		{
			return ksJSON.m_parser.Parse(str);
		}

		public string Print(bool pretty = false, bool allowNaN = true)
		{
			return ksJSON.m_printer.Print(this, pretty, allowNaN);
		}

		public bool Equals(ksJSON other)
		{
			// Type and Count must match first; for objects this, together with the key checks
			// below, makes the key sets equal. INT 1 and FLOAT 1.0 are unequal because their tags
			// differ.
			if (other == null || m_type != other.m_type || Count != other.Count)
			{
				return false;
			}
			if (m_type == Types.ARRAY)
			{
				// Elements are compared in order and recursively.
				for (int i = 0; i < m_list.Count; i++)
				{
					if (!m_list[i].Equals(other.m_list[i]))
					{
						return false;
					}
				}
			}
			else if (m_type == Types.OBJECT)
			{
				foreach (KeyValuePair<string, ksJSON> current in m_fields)
				{
					if (!other.HasField(current.Key) || !current.Value.Equals(other[current.Key]))
					{
						return false;
					}
				}
			}
			else
			{
				switch (m_type)
				{
				case Types.FLOAT:
					// Two NaN values count as equal here, unlike the == operator on doubles.
					return m_double == other.Double || (double.IsNaN(m_double) && double.IsNaN(other.Double));
				case Types.INT:
					return m_long == other.Long;
				case Types.BOOL:
					return m_bool == other.Bool;
				case Types.STRING:
					return m_string == other.String;
				}
			}
			// Two NULL nodes are equal.
			return true;
		}

		/// <summary>
		/// Unity values go through the ks types, so they are stored exactly as the matching ks
		/// conversion stores them.
		/// </summary>
		public static implicit operator ksJSON(UnityEngine.Vector2 value)
		{
			return new ksJSON((ksVector2)value);
		}

		public static implicit operator UnityEngine.Vector2(ksJSON json)
		{
			// A null node gives the zero vector; the same holds for Vector3 and Color, and
			// Quaternion gives identity.
			return (UnityEngine.Vector2)((json == null) ? ksVector2.Zero : json.Vector2);
		}

		public static implicit operator ksJSON(UnityEngine.Vector3 value)
		{
			return new ksJSON((ksVector3)value);
		}

		public static implicit operator UnityEngine.Vector3(ksJSON json)
		{
			return (UnityEngine.Vector3)((json == null) ? ksVector3.Zero : json.Vector3);
		}

		public static implicit operator ksJSON(UnityEngine.Quaternion value)
		{
			return new ksJSON((ksQuaternion)value);
		}

		public static implicit operator UnityEngine.Quaternion(ksJSON json)
		{
			return (UnityEngine.Quaternion)((json == null) ? ksQuaternion.Identity : json.Quaternion);
		}

		public static implicit operator ksJSON(UnityEngine.Color value)
		{
			return new ksJSON((ksColor)value);
		}

		public static implicit operator UnityEngine.Color(ksJSON json)
		{
			return (UnityEngine.Color)((json == null) ? ksColor.Zero : json.Color);
		}
	}
}
