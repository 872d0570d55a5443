namespace VALSANO.Reactor {
	/// <summary>
	/// Writes a ksMultiType as its type, array length and raw data, and reads it back.
	/// </summary>
	internal static class MultiTypeSerializer {
		public static void Serialize(ksMultiType value, ksBitOStream stream) {
			stream.WriteBits((uint)value.Type, 8);
			stream.WriteEncodedValue(value.ArrayLength);
			stream.WriteEncodedValue((uint)value.Data.Length);
			foreach (byte b in value.Data) {
				stream.WriteBits(b, 8);
			}
		}

		/// <summary>
		/// A data length past the end of the stream throws ArgumentOutOfRangeException.
		/// </summary>
		public static void Deserialize(ksMultiType value, ksBitIStream stream) {
			ksMultiType.Types type = (ksMultiType.Types)stream.ReadBits(8);
			int arrayLength = stream.ReadEncodedInt();
			uint size = stream.ReadEncodedUInt();
			if (size > stream.GetRemaining()) {
				throw new System.ArgumentOutOfRangeException("size", "Encoded data length exceeds the remaining data.");
			}
			byte[] data = new byte[size];
			for (int i = 0; i < data.Length; ++i) {
				data[i] = (byte)stream.ReadBits(8);
			}
			value.Type = type;
			value.ArrayLength = arrayLength;
			value.Data = data;
		}
	}
}
