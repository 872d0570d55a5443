/*
 * Unit tests, run with xUnit, for the library's JSON reader and writer, the bit-stream encoding of
 * ksMultiType and its arithmetic, angle, vector, quaternion and transform math, version parsing,
 * the list and map containers, the input buffer, the seeded random generator and logging. Only
 * LogTests uses RoomHarness, to capture warnings; the others build their values directly. Round
 * trips check that writing and then reading gives the same value back. Several tests pin edge
 * cases such as wrap-around angles, decimals under a comma culture and edits made to a list while
 * it is being walked.
 */
using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using Xunit;

public class JsonTests {
	[Fact]
	public void ParsePrintParseKeepsTheDocument() {
		string text = "{\"a\": [1, 2.5, \"x\\n\", true, false, null], \"b\": {\"c\": -7}}";
		ksJSON first = ksJSON.Parse(text);
		ksJSON second = ksJSON.Parse(first.Print());
		Assert.Equal(first.Print(), second.Print());
		Assert.Equal(2, second.Fields.Count);
		Assert.Equal(6, second["a"].Array.Count);
		Assert.Equal(1L, (long)second["a"][0]);
		Assert.Equal(2.5, (double)second["a"][1]);
		Assert.Equal("x\n", (string)second["a"][2]);
		Assert.True(second["a"][3].Bool);
		Assert.True(second["a"][5].IsNull);
		Assert.Equal(-7L, (long)second["b"]["c"]);
	}

	[Theory]
	[InlineData("{\"a\": 1", "Unfinished object")]
	[InlineData("[1, 2", "Unfinished array")]
	[InlineData("\"abc", "Unfinished string")]
	[InlineData("[tru]", "Invalid token")]
	public void MalformedDocumentsAreRefused(string text, string message) {
		// Any exception type passes; only the message fragment given for each malformed input is
		// checked.
		Exception e = Assert.ThrowsAny<Exception>(() => ksJSON.Parse(text));
		Assert.Contains(message, e.Message);
	}

	[Fact]
	public void DecimalsUseAPointWhateverTheCulture() {
		System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
		// The de-DE culture writes 2.5 as "2,5", so these asserts show that parsing and printing
		// ignore the thread culture. The finally block restores the culture so that later tests on
		// the same thread are unaffected.
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		try {
			Assert.Equal(2.5f, ksJSON.Parse("[2.5]")[0].Float);
			Assert.Equal("2.5", new ksJSON(2.5f).Print());
		} finally {
			System.Threading.Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void ArrayReadsTheComponentsOfANewVector() {
		// A JSON value built from a 2-vector holds a two-element array. Setting Vector3 replaces
		// it with three elements, and element 2 is z, here 5.
		ksJSON json = new ksJSON(new ksVector2(1f, 2f));
		Assert.Equal(2, json.Array.Count);
		json.Vector3 = new ksVector3(3f, 4f, 5f);
		Assert.Equal(3, json.Array.Count);
		Assert.Equal(5f, (float)json.Array[2]);
	}

	[Fact]
	public void ColourFieldReadsBackThroughJson() {
		// The colour goes to text and back; alpha 0 must survive as well.
		ksJSON json = ksJSON.Parse(new ksJSON(new ksColor(0.5f, 0.25f, 1f, 0f)).Print());
		Assert.Equal(new ksColor(0.5f, 0.25f, 1f, 0f), json.Color);
	}
}

public class MultiTypeTests {
	/// <summary>
	/// Three bits holding 5 are written first, so the multitype starts off a byte boundary. The
	/// "end" string after it is read back correctly only if ReadMultiType consumes exactly the bits
	/// that were written.
	/// </summary>
	static ksMultiType RoundTrip(ksMultiType value) {
		List<byte> buffer = new List<byte>();
		ksBitOStream output = new ksBitOStream(buffer);
		output.WriteBits(5, 3);
		output.WriteMultiType(value);
		output.WriteEncodedValue("end");
		ksBitIStream input = new ksBitIStream(buffer);
		Assert.Equal(5u, input.ReadBits(3));
		ksMultiType result = input.ReadMultiType();
		Assert.Equal("end", input.ReadEncodedString());
		return result;
	}

	/// <summary>
	/// Each scalar and array type is covered, plus a non-ASCII string, an empty string inside an
	/// array, nine bools (more than one byte of bits), the long extremes and an empty array.
	/// </summary>
	public static IEnumerable<object[]> Values() {
		yield return new object[] { new ksMultiType(-123456) };
		yield return new object[] { new ksMultiType(3.5f) };
		yield return new object[] { new ksMultiType("h\u00e9llo") };
		yield return new object[] { new ksMultiType(true) };
		yield return new object[] { new ksMultiType(4000000000u) };
		yield return new object[] { new ksMultiType((byte)200) };
		yield return new object[] { new ksMultiType(-9000000000L) };
		yield return new object[] { new ksMultiType(new int[] { 1, -2, 3 }) };
		yield return new object[] { new ksMultiType(new float[] { 1.5f, -2f }) };
		yield return new object[] { new ksMultiType(new string[] { "a", "", "ccc" }) };
		yield return new object[] { new ksMultiType(new bool[] { true, false, true, true, false, false, false, false, true }) };
		yield return new object[] { new ksMultiType(new uint[] { 7u, 0u }) };
		yield return new object[] { new ksMultiType(new byte[] { 1, 2, 255 }) };
		yield return new object[] { new ksMultiType(new long[] { long.MinValue, long.MaxValue }) };
		yield return new object[] { new ksMultiType(new int[0]) };
	}

	[Theory]
	[MemberData(nameof(Values))]
	public void ValuesComeBackEqual(ksMultiType value) {
		// The type must match as well as the value, so a value that comes back equal but as
		// another type still fails.
		ksMultiType result = RoundTrip(value);
		Assert.Equal(value.Type, result.Type);
		Assert.True(value.Equals(result), value + " came back as " + result);
	}

	[Fact]
	public void VectorQuaternionAndColourComeBack() {
		// RoundTrip takes a ksMultiType, so each vector, quaternion and colour argument is
		// converted to one implicitly.
		Assert.Equal(new ksVector2(1f, -2f), RoundTrip(new ksVector2(1f, -2f)).KSVector2);
		Assert.Equal(new ksVector3(1f, 2f, 3f), RoundTrip(new ksVector3(1f, 2f, 3f)).KSVector3);
		Assert.Equal(new ksQuaternion(0f, 0.6f, 0f, 0.8f), RoundTrip(new ksQuaternion(0f, 0.6f, 0f, 0.8f)).KSQuaternion);
		Assert.Equal(new ksColor(0.1f, 0.2f, 0.3f, 1f), RoundTrip(new ksColor(0.1f, 0.2f, 0.3f, 1f)).KSColor);
		ksColor[] colours = RoundTrip(new ksColor[] { new ksColor(1f, 0f, 0f, 1f), new ksColor(0f, 1f, 0f, 0.5f) }).KSColorArray;
		Assert.Equal(new ksColor(0f, 1f, 0f, 0.5f), colours[1]);
	}

	[Fact]
	public void DataLengthPastTheEndIsRefused() {
		List<byte> buffer = new List<byte>();
		// The last ten bytes of an encoded three-long array are cut off. Reading must throw
		// ArgumentOutOfRangeException rather than return a short array.
		new ksBitOStream(buffer).WriteMultiType(new ksMultiType(new long[] { 1, 2, 3 }));
		buffer.RemoveRange(buffer.Count - 10, 10);
		Assert.Throws<ArgumentOutOfRangeException>(() => new ksBitIStream(buffer).ReadMultiType());
	}

	[Fact]
	public void ArithmeticCombinesTypes() {
		// Adding an int and a uint widens to LONG. Byte 200 + 100 = 300 wraps to 300 - 256 = 44. A
		// string plus an int joins as text, "a1", while a bool in arithmetic throws.
		ksMultiType sum = new ksMultiType(2) + new ksMultiType(3u);
		Assert.Equal(ksMultiType.Types.LONG, sum.Type);
		Assert.Equal(5L, sum.Long);
		Assert.Equal(7.5f, (new ksMultiType(2.5f) * new ksMultiType(3)).Float);
		Assert.Equal((byte)44, (new ksMultiType((byte)200) + new ksMultiType((byte)100)).Byte);
		Assert.Equal("a1", (new ksMultiType("a") + new ksMultiType(1)).String);
		Assert.Throws<ArithmeticException>(() => new ksMultiType(true) + new ksMultiType(1));
	}
}

public class MathTests {
	[Fact]
	public void RangeWrapsAndTakesTheShortWay() {
		// Degrees wrap into 0 to 360: 370 gives 10 and -90 gives 270. Delta is signed and takes
		// the short way, so 350 to 10 is +20, not -340. The halfway Slerp of 350 and 10 is 0, not
		// 180. MoveTowards from 10 toward 350 by 15 crosses 0 to reach 355, and by 25 it stops at
		// 350 instead of passing it.
		Assert.Equal(10f, ksRange.Degrees.Wrap(370f), 3);
		Assert.Equal(270f, ksRange.Degrees.Wrap(-90f), 3);
		Assert.Equal(20f, ksRange.Degrees.Delta(350f, 10f), 3);
		Assert.Equal(-20f, ksRange.Degrees.Delta(10f, 350f), 3);
		Assert.Equal(0f, ksRange.Degrees.Slerp(350f, 10f, 0.5f), 3);
		Assert.Equal(355f, ksRange.Degrees.MoveTowards(10f, 350f, 15f), 3);
		Assert.Equal(350f, ksRange.Degrees.MoveTowards(10f, 350f, 25f), 3);
	}

	[Fact]
	public void VectorAnglesAndSlerp() {
		// DeltaDegrees ignores length, since (0,2) still gives 90, and counts counter-clockwise as
		// positive. The halfway Slerp from down (270) to right (360) is 315 with length 1, so the
		// result stays on the unit circle.
		Assert.Equal(90f, ksVector2.DeltaDegrees(new ksVector2(1f, 0f), new ksVector2(0f, 2f)), 3);
		Assert.Equal(-90f, ksVector2.DeltaDegrees(new ksVector2(1f, 0f), new ksVector2(0f, -1f)), 3);
		ksVector2 half = ksVector2.Slerp(new ksVector2(0f, -1f), new ksVector2(1f, 0f), 0.5f);
		Assert.Equal(315f, half.ToDegrees(), 2);
		Assert.Equal(1f, half.Magnitude(), 4);
		Assert.Equal(90f, ksVector3.DeltaDegrees(ksVector3.Right, ksVector3.Up), 3);
		ksVector3 mid = ksVector3.Slerp(ksVector3.Right, ksVector3.Up, 0.5f);
		// 0.7071 is cos 45 degrees, the halfway point on the arc from Right to Up.
		Assert.Equal(0.7071f, mid.X, 3);
		Assert.Equal(0.7071f, mid.Y, 3);
		ksVector3 normal = ksVector3.Up * 2f;
		ksVector3 tangent = new ksVector3(1f, 1f, 0f);
		// The normal of length 2 becomes length 1. The tangent (1,1,0) loses its part along the
		// normal and becomes (1,0,0).
		ksVector3.OrthoNormalize(ref normal, ref tangent);
		Assert.Equal(1f, normal.Y, 4);
		Assert.Equal(1f, tangent.X, 4);
		Assert.Equal(0f, tangent.Y, 4);
	}

	[Fact]
	public void QuaternionAngles() {
		ksQuaternion a = ksQuaternion.FromAxisAngle(ksVector3.Up, 30f);
		ksQuaternion b = ksQuaternion.FromAxisAngle(ksVector3.Up, 90f);
		// Turns of 30 and 90 degrees about Y differ by 60, and halfway between them is a 60-degree
		// turn from identity. ToAxisAngle gives back 90 degrees about +Y.
		Assert.Equal(60f, ksQuaternion.DeltaDegrees(a, b), 2);
		ksQuaternion mid = ksQuaternion.Slerp(a, b, 0.5f);
		Assert.Equal(60f, ksQuaternion.DeltaDegrees(ksQuaternion.Identity, mid), 2);
		ksVector3 axis;
		float angle;
		b.ToAxisAngle(out axis, out angle);
		Assert.Equal(90f, angle, 2);
		Assert.Equal(1f, axis.Y, 4);
		// Straight down, turned 30 degrees about Y.
		ksVector3 euler = ksQuaternion.FromEuler(new ksVector3(-90f, 30f, 0f)).ToEuler();
		// Only X and Y are checked, the pitch of -90 and the turn of 30.
		Assert.Equal(-90f, euler.X, 2);
		Assert.Equal(30f, euler.Y, 2);
	}

	[Fact]
	public void Transform2DMovesAndRotatesTheSharedBody() {
		// The transform edits the body it wraps: Move changes x and y and keeps z at 5. After
		// RotateTo(90), Right maps to +Y, so ToWorld turns (1,0) into (0,1) and adds the position
		// (1,2) to give (1,3). Teleport sets Teleported and clears SimulateMotion on the body.
		ksRigidBodyData body = new ksRigidBodyData();
		body.Position = new ksVector3(0f, 0f, 5f);
		ksTransform2D transform = new ksTransform2D(body);
		transform.Move(new ksVector2(1f, 2f));
		transform.RotateTo(90f);
		Assert.Equal(new ksVector3(1f, 2f, 5f), body.Position);
		Assert.Equal(90f, transform.Rotation, 3);
		ksVector3 right = ksVector3.Right * body.Rotation;
		Assert.Equal(1f, right.Y, 4);
		ksVector2 world = transform.ToWorld(new ksVector2(1f, 0f));
		Assert.Equal(1f, world.X, 4);
		Assert.Equal(3f, world.Y, 4);
		transform.Teleport(new ksVector2(4f, 4f));
		Assert.True(body.Teleported);
		Assert.False(body.SimulateMotion);
	}
}

public class VersionTests {
	[Fact]
	public void ParseAndCompare() {
		// Each part is compared as a number, so 1.10 is greater than 1.9.9-9. Missing or empty
		// parts read as 0, as in "2" and "1..3-", and an empty string gives the default version.
		ksVersion version = ksVersion.FromString("1.2.3-4");
		Assert.Equal(new ksVersion(1, 2, 3, 4), version);
		Assert.True(ksVersion.FromString("1.10") > ksVersion.FromString("1.9.9-9"));
		Assert.True(ksVersion.FromString("2") == new ksVersion(2, 0, 0, 0));
		Assert.Equal(new ksVersion(1, 0, 3, 0), ksVersion.FromString("1..3-"));
		Assert.Equal(new ksVersion(), ksVersion.FromString(""));
	}

	[Theory]
	[InlineData("1.x")]
	[InlineData("1.2.3.4.5")]
	public void BadStringThrows(string text) {
		// A part that is not a number, or more than four parts, throws ArgumentException.
		Assert.Throws<ArgumentException>(() => ksVersion.FromString(text));
	}
}

public class ContainerTests {
	[Fact]
	public void LinkedListAllowsRemovalWhileIterating() {
		// Items are added to seen before any removal, so seen lists every item visited. The 6
		// added while on 3 goes to the end and is still reached by the walk. The even values 2, 4
		// and 6 are removed, which leaves 1, 3 and 5.
		ksLinkedList<int> list = new ksLinkedList<int>();
		for (int i = 1; i <= 5; i++) {
			list.Add(i);
		}
		List<int> seen = new List<int>();
		foreach (int value in list) {
			seen.Add(value);
			if (value % 2 == 0) {
				list.RemoveCurrent();
			}
			if (value == 3) {
				list.Add(6);
			}
		}
		Assert.Equal(new int[] { 1, 2, 3, 4, 5, 6 }, seen);
		Assert.Equal(new int[] { 1, 3, 5 }, new List<int>(list));
	}

	[Fact]
	public void LinkedListEditsBeforeTheCurrentItemKeepItLinked() {
		// Each edit runs while the walk is on the item given, which is then removed; the list
		// must keep the rest in order.
		int[] on = { 1, 1, 3 };
		Action<ksLinkedList<int>>[] edits = {
			list => { list.InsertPrevious(7); list.InsertPrevious(8); },
			list => list.Insert(0, 7),
			list => list.RemoveAt(1),
		};
		// On 1, inserting 7 and 8 before it and then removing it gives 7,8,2,3. Insert(0,7) puts 7
		// at the head, and removing 1 gives 7,2,3. On 3, RemoveAt(1) drops the 2 and removing 3
		// leaves 1. Count is checked as well, so it must stay in step with the links.
		int[][] expected = { new[] { 7, 8, 2, 3 }, new[] { 7, 2, 3 }, new[] { 1 } };
		for (int i = 0; i < edits.Length; i++) {
			ksLinkedList<int> list = new ksLinkedList<int>();
			list.Add(1);
			list.Add(2);
			list.Add(3);
			foreach (int value in list) {
				if (value == on[i]) {
					edits[i](list);
					Assert.True(list.RemoveCurrent());
				}
			}
			Assert.Equal(expected[i], new List<int>(list));
			Assert.Equal(expected[i].Length, list.Count);
		}
	}

	[Fact]
	public void AtomicListRemoveRangeKeepsWithinTheList() {
		// RemoveRange starting at Count, on an empty list or at index 2 of two items, removes
		// nothing and does not throw.
		AtomicList<int> list = new AtomicList<int>();
		list.RemoveRange(0, 1);
		Assert.Equal(0, list.Count);
		list.Add(1);
		list.Add(2);
		list.RemoveRange(2, 1);
		Assert.Equal(2, list.Count);
		Assert.Equal(2, list[1]);
	}

	[Fact]
	public void PropertyMapStoresOnlyWhenAValueIsSet() {
		ksPropertyMap map = new ksPropertyMap();
		List<uint> changed = new List<uint>();
		map.OnSet = (id, value) => changed.Add(id);
		// Reading a missing id gives a value that is not stored yet. Setting Int on it stores it
		// under 3 and fires OnSet, so changed holds 3 and then 4. A map built with true ignores
		// writes.
		ksMultiType missing = map[3];
		Assert.False(map.Contains(3));
		missing.Int = 9;
		Assert.True(map.Contains(3));
		Assert.Equal(9, map[3].Int);
		map[4] = 1.5f;
		Assert.Equal(new uint[] { 3, 4 }, changed);
		ksPropertyMap readOnly = new ksPropertyMap(true);
		readOnly[1] = 2;
		Assert.False(readOnly.Contains(1));
	}

	[Fact]
	public void InputBufferReadsValuesInOrder() {
		List<byte> bytes = new List<byte>();
		bytes.AddRange(BitConverter.GetBytes(-5));
		bytes.AddRange(BitConverter.GetBytes(2.5f));
		bytes.AddRange(BitConverter.GetBytes(3));
		bytes.AddRange(System.Text.Encoding.UTF8.GetBytes("abc"));
		// The int 3 before "abc" is the length GetString reads. A length of 0 gives null, and then
		// the data is at its end. BitConverter writes in the machine's byte order.
		bytes.AddRange(BitConverter.GetBytes(0));
		ksInputBuffer buffer = new ksInputBuffer(bytes.ToArray());
		Assert.Equal(-5, buffer.GetInt());
		Assert.Equal(2.5f, buffer.GetFloat());
		Assert.Equal("abc", buffer.GetString());
		Assert.Null(buffer.GetString());
		Assert.True(buffer.EndOfData);
	}

	[Fact]
	public void RandomWithTheSameSeedRepeats() {
		ksRandom a = new ksRandom(42);
		ksRandom b = new ksRandom(42);
		for (int i = 0; i < 5; i++) {
			// Floats and unit vectors are drawn in turn, so the two generators match only if every
			// call uses up the same random state.
			Assert.Equal(a.NextFloat(), b.NextFloat());
			Assert.Equal(a.NextUnitVector3(), b.NextUnitVector3());
		}
		Assert.Equal(1f, new ksRandom(7).NextUnitVector2().Magnitude(), 4);
	}
}

public class LogTests {
	[Fact]
	public void AContextThatIsNotAnEngineObjectIsLogged() {
		using (RoomHarness harness = new RoomHarness()) {
			// The context is a plain object, not a UnityEngine.Object, and the warning must still
			// reach the harness.
			ksLog.Warning("plain context", new object());
			Assert.Contains("plain context", harness.Warnings);
		}
	}
}
