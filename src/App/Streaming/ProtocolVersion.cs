/*
 * Holds a protocol version as an id plus major and minor numbers, prints it as "major.minor", and
 * tests whether two versions share the same id and major number.
 */
namespace App.Streaming
{
  internal struct ProtocolVersion
  {
    public const uint CurrentVersion = 1;

    public uint Id;
    public ushort Major;
    public ushort Minor;

    public ProtocolVersion(uint idIn, ushort majorIn, ushort minorIn)
    {
      Id = idIn;
      Major = majorIn;
      Minor = minorIn;
    }

    // --------------------------------------------------------------

    public override string ToString()
    {
      return Major.ToString() + "." + Minor.ToString();
    }

    // --------------------------------------------------------------

    public bool IsSameLine(ProtocolVersion rhs)
    {
      // Minor is ignored here, so versions 1.2 and 1.5 with the same Id count as the same line.
      return this.Id == rhs.Id && this.Major == rhs.Major;
    }
  }
}
