/*
 * Shared numeric constants: degree and radian conversion factors and 2π in double and float, three
 * small tolerances from 1e-4 down to 1e-12, factors for scaling to and from millionths, and a list
 * of interpolation curve names.
 */
using System;
using UnityEngine;

namespace VALSANO.Reactor
{
public class ksMathConstants
{
  /// <summary>
  /// Multiply degrees to get radians: 180 × π/180 = π, about 3.14159.
  /// </summary>
  public const double DEGREES_TO_RADIANS      = Math.PI / 180.0;
  public const double RADIANS_TO_DEGREES      = 180.0 / Math.PI;
  public const double TWO_PI                  = 2.0 * Math.PI;
  public const float FDEGREES_TO_RADIANS      = Mathf.PI / 180.0f;
  public const float FRADIANS_TO_DEGREES      = 180.0f / Mathf.PI;
  public const float FTWO_PI                  = 2.0f * Mathf.PI;
  internal const double NEARISH_ZERO          = 0.0001;
  internal const double NEAR_ZERO             = 0.000001;
  internal const double VERY_NEAR_ZERO        = 0.000000000001;
  /// <summary>
  /// TO_MICRO and FROM_MICRO are inverse factors: 2.5 becomes 2,500,000 and back.
  /// </summary>
  internal const double TO_MICRO              = 1000000;
  internal const double FTO_MICRO             = 1000000.0f;
  internal const double FROM_MICRO            = 1.0 / 1000000.0;
  internal const float FFROM_MICRO            = 1.0f / 1000000.0f;

  public enum Interpolation
  {
  	LINEAR,
  	EASE_IN_QUAD,
  	EASE_IN_SIN,
  	EASE_IN_EXP,
  	EASE_IN_CIRC,
  	EASE_IN_CUBE,
  	EASE_OUT_QUAD,
  	EASE_OUT_SIN,
  	EASE_OUT_EXP,
  	EASE_OUT_CIRC,
  	EASE_OUT_CUBE,
  }

  /// <summary>
  /// Private constructor: only the constants and the enum are used.
  /// </summary>
  private ksMathConstants()
	{
	}
}

}
