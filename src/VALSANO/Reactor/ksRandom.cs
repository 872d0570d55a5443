using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// A series of methods that generate pseudorandom numbers. It's a deterministic
	/// random number on all platforms.
	/// </summary>
	public class ksRandom : Random
	{
		/// <summary>
		/// Gets the seed.
		/// </summary>
		public int Seed
		{
			get { return m_seed; }
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ksRandom" /> class.
		/// </summary>
		public ksRandom() : this((int)(DateTime.Now.Ticks & 0xFFFFFFFF))
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ksRandom" /> class.
		/// </summary>
		/// <param name="seed">Seed.</param>
		public ksRandom(int seed) : base(seed)
		{
			// The seed is kept so the same sequence can be reproduced by constructing another
			// generator with this value.
			m_seed = seed;
		}
		
		/// <summary>
		/// Returns a floating point value between 0.0 and 1.0.
		/// </summary>
		/// <returns>A floating value between 0.0 and 1.0.</returns>
		public float NextFloat()
		{
			// Rounding to float can turn values just below 1.0 into exactly 1.0f.
			return (float)this.NextDouble();
		}

		/// <summary>
		/// Generates a random number in the given range.
		/// </summary>
		/// <returns>A randomly generated float.</returns>
		/// <param name="min">Minimum value.</param>
		/// <param name="max">Maximum value.</param>
		public float NextFloat(float min, float max)
		{
			// Generate a random number in the given range using the base class implementation.
			return (float)(min + (max - min) * this.NextDouble());
		}
		
		/// <summary>
		/// Returns a unit vector.
		/// </summary>
		/// <returns>A vector representing the random unit vector.</returns>
		public ksVector2 NextUnitVector2()
		{
			return ksVector2.FromRadians(NextFloat() * ksMathConstants.FTWO_PI, 1f);
		}
		
		/// <summary>
		/// Returns a vector with a magnitude less than or equal to 1.
		/// </summary>
		/// <returns>A random vector.</returns>
		public ksVector2 NextVector2()
		{
			// Taking the square root of the radius fraction spreads points evenly over the disc
			// area instead of clustering them at the center.
			return NextUnitVector2() * (float)Math.Sqrt(this.NextDouble());
		}

		/// <summary>
		/// Returns a vector that has a specific magnitude based on min and max
		/// sizes.
		/// </summary>
		/// <returns>The vector2.</returns>
		/// <param name="minMagnitude">Minimum magnitude.</param>
		/// <param name="maxMagnitude">Maximum magnitude.</param>
		public ksVector2 NextVector2(float minMagnitude, float maxMagnitude)
		{
			minMagnitude = Math.Max(0f, minMagnitude);
			maxMagnitude = Math.Max(0f, maxMagnitude);
			
			if (maxMagnitude == 0f)
			{
				if (minMagnitude != 0f)
				{
					// With max at 0, a positive min gives a vector of length at most min, not
					// exactly min.
					return NextVector2() * minMagnitude;
				}
				else
				{
					return ksVector2.Zero;
				}
			}
			else
			{
				// The squared fraction is drawn from [(min/max)², 1] before the square root, so
				// points are uniform over the ring. For example min 1 and max 2 draws from [0.25,
				// 1].
				float scale = minMagnitude / maxMagnitude;
				float scaleSquared = scale * scale;
				
				return NextUnitVector2() * (float)Math.Sqrt(NextFloat(scaleSquared, 1f)) * maxMagnitude;
			}
		}
		
		/// <summary>
		/// Returns a unit vector.
		/// </summary>
		/// <returns>A vector representing the random unit vector.</returns>
		public ksVector3 NextUnitVector3()
		{
			float theta = NextFloat() * ksMathConstants.FTWO_PI;
			// Drawing z uniformly in [-1, 1] with a uniform angle gives a uniform direction on the
			// sphere.
			float z = NextFloat(-1f, 1f);
			float h = (float)Math.Sqrt(1 - z * z);
			
			float x = h * (float)Math.Cos(theta);
			float y = h * (float)Math.Sin(theta);
			
			return new ksVector3(x, y, z);
		}

		/// <summary>
		/// Returns a vector with a magnitude less than or equal to 1.
		/// </summary>
		/// <returns>A random vector.</returns>
		public ksVector3 NextVector3()
		{
			// The cube root of the radius fraction spreads points evenly through the ball's
			// volume.
			return NextUnitVector3() * (float)Math.Pow(NextDouble(), 1.0 / 3.0);
		}

		/// <summary>
		/// Returns a vector that has a specific magnitude based on min and max
		/// sizes.
		/// </summary>
		/// <returns>The vector3.</returns>
		/// <param name="minMagnitude">Minimum magnitude.</param>
		/// <param name="maxMagnitude">Maximum magnitude.</param>
		public ksVector3 NextVector3(float minMagnitude, float maxMagnitude)
		{
			minMagnitude = Math.Max(0f, minMagnitude);
			maxMagnitude = Math.Max(0f, maxMagnitude);
			
			if (maxMagnitude == 0f)
			{
				if (minMagnitude != 0f)
				{
					return NextVector3() * minMagnitude;
				}
				else
				{
					return ksVector3.Zero;
				}
			}
			else
			{
				float scale = minMagnitude / maxMagnitude;
				// Cubing the min/max ratio keeps the shell uniform by volume. For example min 1
				// and max 2 draws from [0.125, 1] before the cube root.
				float scaleCubed = scale * scale * scale;
				
				return NextUnitVector3() * (float)Math.Pow(NextFloat(scaleCubed, 1f), 1.0 / 3.0) * maxMagnitude;
			}
		}
		
		/// <summary>
		/// Returns a random unit quaternion.
		/// </summary>
		/// <returns>The quaternion.</returns>
		public ksQuaternion NextQuaternion()
		{
			ksVector3 axis = NextUnitVector3();
			ksQuaternion x = ksQuaternion.FromDirection(axis);
			// The result combines a rotation that faces along the random axis with a random spin
			// about that same axis; the spin is applied last.
			return ksQuaternion.FromAxisAngleRadians(axis, NextFloat() * ksMathConstants.FTWO_PI) * x;
		}
		
		/// <summary>
		/// The seed used to initialize the generator.
		/// </summary>
		private int m_seed;
	}
}
