namespace VALSANO.Reactor
{
	/// <summary>
	/// A JSON value whose kind is held in m_type; only the fields for that kind are meaningful, and
	/// stale list or field data may remain after a kind change.
	/// </summary>
	public class ksJSON
	{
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

		private delegate T Getter<T>(ksJSON json);

		private static JSONParser m_parser = JSONParser.Instance;

		private static JSONPrinter m_printer = JSONPrinter.Instance;

		private ksJSON.Types m_type;

		private System.Collections.Generic.List<ksJSON> m_list;

		private ksConstList<ksJSON> m_constList;

		private System.Collections.Generic.Dictionary<string, ksJSON> m_fields;

		private ksConstMap<string, ksJSON> m_constFields;

		private string m_string;

		private double m_double;

		private long m_long;

		private bool m_bool;

		public bool IsNull
		{
			get
			{
				return this.m_type == ksJSON.Types.NULL;
			}
		}

		public bool IsString
		{
			get
			{
				return this.m_type == ksJSON.Types.STRING;
			}
		}

		public bool IsFloat
		{
			get
			{
				return this.m_type == ksJSON.Types.FLOAT;
			}
		}

		public bool IsInt
		{
			get
			{
				return this.m_type == ksJSON.Types.INT;
			}
		}

		public bool IsBool
		{
			get
			{
				return this.m_type == ksJSON.Types.BOOL;
			}
		}

		public bool IsArray
		{
			get
			{
				return this.m_type == ksJSON.Types.ARRAY;
			}
		}

		public bool IsObject
		{
			get
			{
				return this.m_type == ksJSON.Types.OBJECT;
			}
		}

		public bool IsNumber
		{
			get
			{
				return this.m_type == ksJSON.Types.FLOAT || this.m_type == ksJSON.Types.INT;
			}
		}

		public bool IsContainer
		{
			get
			{
				return this.m_type == ksJSON.Types.ARRAY || this.m_type == ksJSON.Types.OBJECT;
			}
		}

		/// <summary>
		/// Switching to ARRAY or OBJECT creates the container if absent but keeps an existing one,
		/// so earlier elements reappear.
		/// </summary>
		public ksJSON.Types Type
		{
			get
			{
				return this.m_type;
			}
			set
			{
				this.m_type = value;
				switch (value)
				{
				case ksJSON.Types.ARRAY:
					if (this.m_list == null)
					{
						this.m_list = new System.Collections.Generic.List<ksJSON>();
					}
					break;
				case ksJSON.Types.OBJECT:
					if (this.m_fields == null)
					{
						this.m_fields = new System.Collections.Generic.Dictionary<string, ksJSON>();
					}
					break;
				}
			}
		}

		public int Count
		{
			get
			{
				if (this.IsObject)
				{
					return this.m_fields.Count;
				}
				if (this.IsArray)
				{
					return this.m_list.Count;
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
				if (this.m_constList == null)
				{
					if (this.m_list == null)
					{
						this.m_list = new System.Collections.Generic.List<ksJSON>();
					}
					this.m_constList = new ksConstList<ksJSON>(this.m_list);
				}
				return this.m_constList;
			}
		}

		public ksConstMap<string, ksJSON> Fields
		{
			get
			{
				if (this.m_constFields == null)
				{
					if (this.m_fields == null)
					{
						this.m_fields = new System.Collections.Generic.Dictionary<string, ksJSON>();
					}
					this.m_constFields = new ksConstMap<string, ksJSON>(this.m_fields);
				}
				return this.m_constFields;
			}
		}

		public ksJSON this[int index]
		{
			get
			{
				if (!this.IsArray)
				{
					throw new System.Exception("JSON is not an array");
				}
				return this.m_list[index];
			}
			// Turns this value into an array if needed, but only overwrites existing indices;
			// out-of-range writes are dropped silently. Null is stored as a JSON null.
			set
			{
				if (!this.IsArray)
				{
					this.Type = ksJSON.Types.ARRAY;
				}
				if (index >= 0 && index < this.m_list.Count)
				{
					this.m_list[index] = ((value == null) ? new ksJSON() : value);
				}
			}
		}

		public ksJSON this[string name]
		{
			get
			{
				return this.GetField(name);
			}
			set
			{
				this.SetField(name, value);
			}
		}

		public ksJSON()
		{
		}

		public ksJSON(ksJSON.Types type)
		{
			this.m_type = type;
			switch (type)
			{
			case ksJSON.Types.ARRAY:
				this.m_list = new System.Collections.Generic.List<ksJSON>();
				break;
			case ksJSON.Types.OBJECT:
				this.m_fields = new System.Collections.Generic.Dictionary<string, ksJSON>();
				break;
			}
		}

		/// <summary>
		/// Non-string kinds are formatted rather than failing; containers are printed pretty with
		/// NaN allowed.
		/// </summary>
		public string String
		{
			get
			{
				ksJSON.Types type = this.m_type;
				switch (type)
				{
				case ksJSON.Types.NULL:
					return null;
				case ksJSON.Types.STRING:
					return this.m_string;
				default:
					switch (type)
					{
					case ksJSON.Types.BOOL:
						return this.m_bool.ToString();
					case ksJSON.Types.FLOAT:
						return this.m_double.ToString();
					case ksJSON.Types.INT:
						return this.m_long.ToString();
					default:
						return this.Print(true, true);
					}
				}
			}
			set
			{
				this.m_string = value;
				this.m_type = ((value == null) ? ksJSON.Types.NULL : ksJSON.Types.STRING);
			}
		}

		public ksJSON(string value)
		{
			this.String = value;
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

		public bool GetField(string name, ref string field)
		{
			return this.GetField<string>(name, ref field, (ksJSON value) => (string)value);
		}

		public double Double
		{
			get
			{
				if (this.IsInt)
				{
					return (double)this.m_long;
				}
				return this.m_double;
			}
			set
			{
				this.m_double = value;
				this.m_type = ksJSON.Types.FLOAT;
			}
		}

		public ksJSON(double value)
		{
			this.Double = value;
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
			return this.GetField<double>(name, ref field, (ksJSON value) => (double)value);
		}

		/// <summary>
		/// A float is truncated toward zero, e.g. 2.9 gives 2 and -2.9 gives -2.
		/// </summary>
		public long Long
		{
			get
			{
				if (this.IsFloat)
				{
					return (long)this.m_double;
				}
				return this.m_long;
			}
			set
			{
				this.m_long = value;
				this.m_type = ksJSON.Types.INT;
			}
		}

		public ksJSON(long value)
		{
			this.Long = value;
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
			return this.GetField<long>(name, ref field, (ksJSON value) => (long)value);
		}

		/// <summary>
		/// Returns the stored flag whatever the kind, so a number or string reads as false unless a
		/// bool was set before.
		/// </summary>
		public bool Bool
		{
			get
			{
				return this.m_bool;
			}
			set
			{
				this.m_bool = value;
				this.m_type = ksJSON.Types.BOOL;
			}
		}

		public ksJSON(bool value)
		{
			this.Bool = value;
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
			return this.GetField<bool>(name, ref field, (ksJSON value) => (bool)value);
		}

		/// <summary>
		/// A long outside int range wraps on the cast instead of throwing.
		/// </summary>
		public int Int
		{
			get
			{
				if (this.IsFloat)
				{
					return (int)this.m_double;
				}
				return (int)this.m_long;
			}
			set
			{
				this.Long = (long)value;
			}
		}

		public ksJSON(int value)
		{
			this.Int = value;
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
			return this.GetField<int>(name, ref field, (ksJSON value) => (int)value);
		}

		/// <summary>
		/// Negative values wrap on the cast, e.g. -1 gives 4294967295.
		/// </summary>
		public uint UInt
		{
			get
			{
				if (this.IsFloat)
				{
					return (uint)this.m_double;
				}
				return (uint)this.m_long;
			}
			set
			{
				this.Long = (long)value;
			}
		}

		public ksJSON(uint value)
		{
			this.UInt = value;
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
			return this.GetField<uint>(name, ref field, (ksJSON value) => (uint)value);
		}

		public float Float
		{
			get
			{
				if (this.IsInt)
				{
					return (float)(double)this.m_long;
				}
				return (float)this.m_double;
			}
			set
			{
				this.m_double = (double)value;
				this.m_type = ksJSON.Types.FLOAT;
			}
		}

		public ksJSON(float value)
		{
			this.Float = value;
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
			return this.GetField<float>(name, ref field, (ksJSON value) => (float)value);
		}

		/// <summary>
		/// Non-arrays give zero; a shorter array fills only the leading components, e.g. [3] gives
		/// (3, 0).
		/// </summary>
		public ksVector2 Vector2
		{
			get
			{
				ksVector2 result = ksVector2.Zero;
				if (this.IsArray)
				{
					int num = System.Math.Min(this.m_list.Count, 2);
					for (int i = 0; i < num; i++)
					{
						result[i] = (float)this.m_list[i];
					}
				}
				return result;
			}
			set
			{
				this.m_type = ksJSON.Types.ARRAY;
				this.m_list = new System.Collections.Generic.List<ksJSON>();
				this.m_constList = null;
				this.m_list.Add(value.X);
				this.m_list.Add(value.Y);
			}
		}

		public ksJSON(ksVector2 value)
		{
			this.Vector2 = value;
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
			return this.GetField<ksVector2>(name, ref field, (ksJSON value) => (ksVector2)value);
		}

		public ksVector3 Vector3
		{
			get
			{
				ksVector3 result = ksVector3.Zero;
				if (this.IsArray)
				{
					int num = System.Math.Min(this.m_list.Count, 3);
					for (int i = 0; i < num; i++)
					{
						result[i] = (float)this.m_list[i];
					}
				}
				return result;
			}
			set
			{
				this.m_type = ksJSON.Types.ARRAY;
				this.m_list = new System.Collections.Generic.List<ksJSON>();
				this.m_constList = null;
				this.m_list.Add(value.X);
				this.m_list.Add(value.Y);
				this.m_list.Add(value.Z);
			}
		}

		public ksJSON(ksVector3 value)
		{
			this.Vector3 = value;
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
			return this.GetField<ksVector3>(name, ref field, (ksJSON value) => (ksVector3)value);
		}

		/// <summary>
		/// Missing components keep their Identity values rather than zero.
		/// </summary>
		public ksQuaternion Quaternion
		{
			get
			{
				ksQuaternion result = ksQuaternion.Identity;
				if (this.IsArray)
				{
					int num = System.Math.Min(this.m_list.Count, 4);
					for (int i = 0; i < num; i++)
					{
						result[i] = (float)this.m_list[i];
					}
				}
				return result;
			}
			set
			{
				this.m_type = ksJSON.Types.ARRAY;
				this.m_list = new System.Collections.Generic.List<ksJSON>();
				this.m_constList = null;
				this.m_list.Add(value.X);
				this.m_list.Add(value.Y);
				this.m_list.Add(value.Z);
				this.m_list.Add(value.W);
			}
		}

		public ksJSON(ksQuaternion value)
		{
			this.Quaternion = value;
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
			return this.GetField<ksQuaternion>(name, ref field, (ksJSON value) => (ksQuaternion)value);
		}

		/// <summary>
		/// Missing components stay zero, so an array of three gives alpha 0.
		/// </summary>
		public ksColor Color
		{
			get
			{
				ksColor result = ksColor.Zero;
				if (this.IsArray)
				{
					int num = System.Math.Min(this.m_list.Count, 4);
					for (int i = 0; i < num; i++)
					{
						result[i] = (float)this.m_list[i];
					}
				}
				return result;
			}
			set
			{
				this.m_type = ksJSON.Types.ARRAY;
				this.m_list = new System.Collections.Generic.List<ksJSON>();
				this.m_constList = null;
				this.m_list.Add(value.R);
				this.m_list.Add(value.G);
				this.m_list.Add(value.B);
				this.m_list.Add(value.A);
			}
		}

		public ksJSON(ksColor value)
		{
			this.Color = value;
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
			return this.GetField<ksColor>(name, ref field, (ksJSON value) => (ksColor)value);
		}

		/// <summary>
		/// Converts this value to an array if needed, reusing any old list, so stale elements can
		/// come back; null is added as a JSON null.
		/// </summary>
		public void Add(ksJSON value)
		{
			if (value == null)
			{
				value = new ksJSON();
			}
			if (!this.IsArray)
			{
				this.m_type = ksJSON.Types.ARRAY;
				if (this.m_list == null)
				{
					this.m_list = new System.Collections.Generic.List<ksJSON>();
				}
			}
			this.m_list.Add(value);
		}

		/// <summary>
		/// Converts this value to an object if needed; null is stored as a JSON null and an
		/// existing name is overwritten.
		/// </summary>
		public void SetField(string name, ksJSON value)
		{
			if (value == null)
			{
				value = new ksJSON();
			}
			if (!this.IsObject)
			{
				if (this.m_fields == null)
				{
					this.m_fields = new System.Collections.Generic.Dictionary<string, ksJSON>();
				}
				this.m_type = ksJSON.Types.OBJECT;
			}
			this.m_fields[name] = value;
		}

		public ksJSON GetField(string name)
		{
			if (!this.IsObject)
			{
				throw new System.Exception("JSON is not an object");
			}
			ksJSON result;
			if (!this.m_fields.TryGetValue(name, out result))
			{
				throw new System.Collections.Generic.KeyNotFoundException("Field " + name + " is not in the JSON object");
			}
			return result;
		}

		/// <summary>
		/// Never throws for a non-object or a missing name; returns the default instead.
		/// </summary>
		public ksJSON GetField(string name, ksJSON defaultValue)
		{
			ksJSON result;
			if (!this.IsObject || !this.m_fields.TryGetValue(name, out result))
			{
				return defaultValue;
			}
			return result;
		}

		public bool GetField(string name, ref ksJSON field)
		{
			return this.GetField<ksJSON>(name, ref field, (ksJSON value) => value);
		}

		/// <summary>
		/// Leaves field untouched and returns false when the name is absent, so callers can preset
		/// a default.
		/// </summary>
		private bool GetField<T>(string name, ref T field, ksJSON.Getter<T> getter)
		{
			ksJSON arg;
			if (this.IsObject && this.m_fields.TryGetValue(name, out arg))
			{
				field = getter(arg);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts a non-object into an empty object as a side effect, even when nothing is
		/// removed.
		/// </summary>
		public bool RemoveField(string name)
		{
			if (!this.IsObject)
			{
				if (this.m_fields == null)
				{
					this.m_fields = new System.Collections.Generic.Dictionary<string, ksJSON>();
				}
				this.m_type = ksJSON.Types.OBJECT;
			}
			return this.m_fields.Remove(name);
		}

		public bool HasField(string name)
		{
			return this.IsObject && this.m_fields.ContainsKey(name);
		}

		public bool HasFields(params string[] names)
		{
			if (!this.IsObject)
			{
				return false;
			}
			int i = 0;
			int num = names.Length;
			while (i < num)
			{
				if (!this.m_fields.ContainsKey(names[i]))
				{
					return false;
				}
				i++;
			}
			return true;
		}

		public void Clear()
		{
			if (this.m_list != null)
			{
				this.m_list.Clear();
			}
			if (this.m_fields != null)
			{
				this.m_fields.Clear();
			}
			this.m_string = null;
			this.m_double = 0.0;
			this.m_long = 0L;
			this.m_bool = false;
			this.m_type = ksJSON.Types.NULL;
		}

		public override string ToString()
		{
			return this.String;
		}

		public static ksJSON Parse(string str)
		{
			return ksJSON.m_parser.Parse(str);
		}

		public string Print(bool pretty = false, bool allowNaN = true)
		{
			return ksJSON.m_printer.Print(this, pretty, allowNaN);
		}

		/// <summary>
		/// Requires the same kind, so INT 1 and FLOAT 1.0 differ. NaN equals NaN here, unlike with
		/// ==. NULL values are always equal.
		/// </summary>
		public bool Equals(ksJSON other)
		{
			if (other == null || this.m_type != other.m_type || this.Count != other.Count)
			{
				return false;
			}
			if (this.m_type == ksJSON.Types.ARRAY)
			{
				for (int i = 0; i < this.m_list.Count; i++)
				{
					if (!this.m_list[i].Equals(other.m_list[i]))
					{
						return false;
					}
				}
			}
			else if (this.m_type == ksJSON.Types.OBJECT)
			{
				foreach (System.Collections.Generic.KeyValuePair<string, ksJSON> current in this.m_fields)
				{
					if (!other.HasField(current.Key) || !current.Value.Equals(other[current.Key]))
					{
						return false;
					}
				}
			}
			else
			{
				switch (this.m_type)
				{
				case ksJSON.Types.FLOAT:
					return this.m_double == other.Double || (double.IsNaN(this.m_double) && double.IsNaN(other.Double));
				case ksJSON.Types.INT:
					return this.m_long == other.Long;
				case ksJSON.Types.BOOL:
					return this.m_bool == other.Bool;
				case ksJSON.Types.STRING:
					return this.m_string == other.String;
				}
			}
			return true;
		}

		public static implicit operator ksJSON(UnityEngine.Vector2 value)
		{
			return new ksJSON((ksVector2)value);
		}

		public static implicit operator UnityEngine.Vector2(ksJSON json)
		{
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
