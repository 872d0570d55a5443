using System;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// A variable for defining and comparing version information.
	/// </summary>
	/// <remarks>
	/// Versions are ordered: major, minor, revision, build.
	/// </remarks>
	public struct ksVersion
	{
		private static ksVersion m_current;
		internal static ksVersion Current { get { return m_current; } set { m_current = value; } }

		private uint m_major;
		private uint m_minor;
		private uint m_revision;
		private uint m_build;

		/// <summary>Get the major version.</summary>
		public uint Major { get { return m_major; } }
		/// <summary>Get the minor version.</summary>
		public uint Minor { get { return m_minor; } }
		/// <summary>Get the revision version (patch).</summary>
		public uint Revision { get { return m_revision; } }
		/// <summary>Get the build version</summary>
		public uint Build { get { return m_build; } }

		/// <summary>
		/// Initializes a new instance of the ksVersion structure. 
		/// </summary>
		/// <param name="major">Major version.</param>
		/// <param name="minor">Minor version.</param>
		/// <param name="revision">Revision (patch) version.</param>
		/// <param name="build">Build version.</param>
		public ksVersion(uint major, uint minor, uint revision, uint build)
		{
			m_major = major;
			m_minor = minor;
			m_revision = revision;
			m_build = build;
		}

		/// <summary>
		/// Parses a string into a ksVersion with the format {major}.{minor}.{revision}-{build}.
		/// Throws ArgumentException if the string cannot be parsed.
		/// Empty values are assumed to be zero.
		/// </summary>
		/// <param name="versionString">String in format {major}.{minor}.{revision}-{build}</param>
		/// <returns>The parsed version.</returns>
		public static ksVersion FromString(string versionString)
		{
			var version = new ksVersion();
			version.Parse(versionString);
			
			return version;
		}

		private void Parse(string versionString) {
			if (versionString == null) return;

			// Dots and dashes both split, so "1-2" reads as major 1, minor 2. "1.2.3-4" gives 1,
			// 2, 3 and 4.
			string[] parts = versionString.Split(new char[]{'.', '-'});
			if (parts.Length > 4) {
					throw CreateException(versionString);
			}

			// Fields not given or left empty keep zero, so "2.5" and "2.5." mean 2.5.0-0; a null
			// string yields 0.0.0-0.
			if (parts.Length < 1) return;
			// Major
			if (parts[0] != "" && !uint.TryParse(parts[0], out m_major)) {
					throw CreateException(versionString);
			}

			if (parts.Length < 2) return;
			// Minor
			if (parts[1] != "" && !uint.TryParse(parts[1], out m_minor)) {
					throw CreateException(versionString);
			}

			if (parts.Length < 3) return;
			// Revision
			if (parts[2] != "" && !uint.TryParse(parts[2], out m_revision)) {
					throw CreateException(versionString);
			}

			if (parts.Length < 4) return;
			// Build
			if (parts[3] != "" && !uint.TryParse(parts[3], out m_build)) {
					throw CreateException(versionString);
			}
		}

		private ArgumentException CreateException(string version) {
			return new ArgumentException("Invalid version string " + version, "version");
		}

		/// <summary>
		/// Gets a string of format {major}.{minor}.{revision}-{build}.
		/// </summary>
		public override string ToString() {
			return m_major + "." + m_minor + "." + m_revision + "-" + m_build;
		}

		/// <summary>
		/// See if one ksVersion structure is semantically equal to another ksVersion structure.
		/// </summary>
		public static bool operator == (ksVersion lhs, ksVersion rhs) {
			return lhs.Major == rhs.Major
				&& lhs.Minor == rhs.Minor
				&& lhs.Revision == rhs.Revision
				&& lhs.Build == rhs.Build;
		}

		/// <summary>
		/// See if one ksVersion structure is not semantically equal to another ksVersion structure.
		/// </summary>
		public static bool operator != (ksVersion lhs, ksVersion rhs) {
			return !(lhs == rhs);
		}

		/// <summary>
		/// See if one ksVersion structure is semantically less than another ksVersion structure.
		/// </summary>
		public static bool operator < (ksVersion lhs, ksVersion rhs) {
			if (lhs.Major < rhs.Major) return true;
			if (lhs.Major > rhs.Major) return false;
			if (lhs.Minor < rhs.Minor) return true;
			if (lhs.Minor > rhs.Minor) return false;
			if (lhs.Revision < rhs.Revision) return true;
			if (lhs.Revision > rhs.Revision) return false;
			// Equal versions fall through to false, so this is a strict less-than.
			if (lhs.Build < rhs.Build) return true;

			return false;
		}

		/// <summary>
		/// See if one ksVersion structure is semantically less than or equal to another ksVersion structure.
		/// </summary>
		public static bool operator <= (ksVersion lhs, ksVersion rhs) {
			return lhs == rhs || lhs < rhs;
		}

		/// <summary>
		/// See if one ksVersion structure is semantically greater than another ksVersion structure.
		/// </summary>
		public static bool operator > (ksVersion lhs, ksVersion rhs) {
			// Defined as not less-or-equal, keeping the four comparison operators consistent.
			return !(lhs <= rhs);
		}

		/// <summary>
		/// See if one ksVersion structure is semantically greater than or equal to another ksVersion structure.
		/// </summary>
		public static bool operator >= (ksVersion lhs, ksVersion rhs) {
			return !(lhs < rhs);
		}

		public override bool Equals(object obj)
		{
			// Boxed values of other types, and null, are never equal.
			return obj is ksVersion && (this == (ksVersion)obj);
		}

		public bool Equals(ksVersion other)
		{
			return this == other;
		}
		
		public override int GetHashCode()
		{
			//Semantically ordered value as if it is a base 7 number.
			return (((((int)m_major * 7 + (int)m_minor) * 7) + (int)m_revision) * 7) + (int)m_build;
		}
	}
}
