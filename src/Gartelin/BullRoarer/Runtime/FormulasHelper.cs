using System;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime
{
	public static class FormulasHelper
	{
		const float DRY_AIR_MOLAR_MASS = 28.97f,
					WATER_MOLAR_MASS = 18.01f,

					DRY_AIR_ADIAB_INDEX = 1.4f,
					
					// gamma of water vapor (https://en.wikipedia.org/wiki/Heat_capacity_ratio)
					WATER_ADIAB_INDEX = 1.33f;
		/// <summary>
		/// Calculeate the absolute humidity ratio from relative humidity, pressure and temperature (https://en.wikipedia.org/wiki/Humidity_ratio)
		/// </summary>
		/// <returns>The absolute humidity ratio.</returns>
		/// <param name="relHumidity">Relative humidity.</param>
		/// <param name="pressure">Pressure.</param>
		/// <param name="temperature">Temperature.</param>
		public static float AirAbsHumidityRatio(float relHumidity,
											    float pressure, 
											    float temperature) {
			// preventing math errors due float precision problems
			pressure += 0.00074f;
			// These offsets keep pressure and temperature nonzero, since both appear as divisors
			// below.
			temperature += 0.00001f;

			// saturation vapor pressure
			// http://physics.stackexchange.com/questions/179686/clausius-clapeyron-equation-with-variable-latent-heat
			var saturationVaporPressure = 6.112f * (float)Math.Exp((17.62f * (temperature - 273.15f)) / temperature);
			var enhancementFactor = (1.0016f + 0.0000000315f * pressure - 0.00074f / pressure) * 100.0f;
			var fw = saturationVaporPressure * enhancementFactor;
			
			// partial pressure of water vapor in the air
			var vaporPressure = fw * relHumidity * 0.01f;
			
			// source of formula used : http://www.hukseflux.com/generic/isodocument/absolute-humidity
			var ratio = vaporPressure / (461.5f * temperature);
			
			// Only the upper bound is clamped; a negative relative humidity gives a negative
			// ratio. The cap of 1 keeps the mixing weights in AirMolarMass and AirAdiabIndex
			// within 0..1.
			return ratio < 1 ? ratio : 1;
		}

		/// <summary>
		/// Molar mass of the air.
		/// Calculates the molar mass of a wet air
		/// </summary>
		/// <returns>The mass.</returns>
		/// <param name="absHumidityRatio">Abs humidity ratio.</param> 
		public static float AirMolarMass(float absHumidityRatio) {
			// This is a linear blend weighted by the humidity ratio; for a ratio of 0.01:
			// 0.01*18.01 + 0.99*28.97 = 28.86.
			float	k = 1f - absHumidityRatio,
				m = absHumidityRatio * WATER_MOLAR_MASS + k * DRY_AIR_MOLAR_MASS;

			return m;
		}

		/// <summary>
		/// Calculates the adiabatic index of a mixture of gases
		/// </summary>
		/// <returns>The adi`ab index.</returns>
		/// <param name="absHumidityRatio">Abs humidity ratio.</param>
		public static float AirAdiabIndex(float absHumidityRatio) {
			// Same weighting as AirMolarMass; for a ratio of 0.01: 1.4*0.99 + 1.33*0.01 = 1.3993.
			float k = 1f - absHumidityRatio,
				a = DRY_AIR_ADIAB_INDEX * k + WATER_ADIAB_INDEX * absHumidityRatio;

			return a;
		}

		/// <summary>
		/// The speed of sound is calculated using the most basic formula
		/// c = sqrt(k*p/d)
		/// where: c - speed of sound, k - adiabaticity index, p - static pressure, d - density of the gas  
		/// density of the ideal gas obiy Clapeiron-Mendeleev formula (PV = RTm/M):
		/// d = p*M/(R*T) 
		/// where p - pressure, M - molecular mass of the gas, R - universal gas constant, T - absolute temperature
		/// (know more: http://www.sengpielaudio.com/calculator-speedsound.htm)
		/// </summary>
		/// <returns>The speed of sound.</returns>
		/// <param name="mediumMolarMass">Medium's molar mass (in kg / kmol)</param>
		/// <param name="mediumAdiabIndex">Medium's adiabatic index</param>
		/// <param name="pressure">Static pressure of the medium (in Pa)</param>
		/// <param name="temperature">Temperature of the medium (in K)</param>
	    public static float SpeedOfSound(float mediumMolarMass, float mediumAdiabIndex, float pressure, float temperature) {
	        // A non-positive absolute temperature returns 0 instead of taking a square root of a
	        // negative or infinite value.
	        if (temperature <= 0f)
	            return 0f;
	        
			var a = mediumAdiabIndex * pressure;

			// Pressure cancels in a/b, leaving k*R*T/M with R in J/(kmol K). For air (28.97, 1.4)
			// at 293.15 K this is about 343. A pressure of 0 makes a/b equal 0/0, which gives NaN.
			var b = (pressure * mediumMolarMass) / (8314.472f * temperature);
	        
	        return (float)Math.Sqrt(a / b);
	    }

		/// <summary>
		/// https://en.wikipedia.org/wiki/Reverberation
		/// </summary>
		/// <returns>Reverberation time - T60</returns>
		/// <param name="meanRoomAbsorption">Mean room absorption value</param>
		/// <param name="roomSurface">Total room surface</param>
		/// <param name="roomVolume">Total room volume</param>
		/// <param name="speedOfSound">Speed of sound</param>
		public static float ReverberationTime60(float meanRoomAbsorption,
												float roomSurface,
												float roomVolume,
												float speedOfSound) {

			// For c=343, V=100, S=130 and absorption 0.2: 0.1611*100/26 is about 0.62 s.
			var a = 55.26204f / speedOfSound;
			var b = (a * roomVolume) / (meanRoomAbsorption * roomSurface);
			// A zero absorption or surface, or a zero speed, collapses to 0 here rather than
			// returning infinity.
			return b <= 0 || float.IsInfinity(b) ? 0f : b;
		}

		/// <summary>
		/// Frequency to gain in the air.
		/// </summary>
		/// <returns>The gain.</returns>
		/// <param name="relativeHumidity">Relative humidity.</param>
		/// <param name="pressure">Pressure.</param>
		/// <param name="temperature">Temperature.</param>
		/// <param name="frequency">Frequency.</param>
		/// <param name="distance">Distance.</param>
		public static float AirFrequencyGain(float relativeHumidity,
											 float pressure,
											 float temperature,
											 float frequency,
											 float distance) {
		    /*
            ** Calculates the atmospheric attenuation coefficient (alpha) for a
            ** given frequency, temperature, pressure and relative humidity
            */

		    frequency *= frequency;
		    // Frequency was squared in place just above, so every later use of frequency means f
		    // squared. Pressure becomes a ratio to 101325 Pa.
		    pressure /= 101325f;

		    // Temperature must be absolute (kelvin) here and in the exponentials below.
		    var hr = relativeHumidity *
		             (float) Math.Pow(
		                 10,
		                 (float) (
		                     4.6151 - (6.8346 * Math.Pow(273.16 / temperature, 1.261f))
		                 )
		             ) / pressure;

		    var T01 = temperature / 293.15f;

		    var frO = pressure * (24.0f + 40400.0f * hr * (0.02f + hr) / (0.391f + hr));
		    var frN = pressure * (float) Math.Pow(T01, -0.5) *
		              (9.0f + 280.0f * hr * (float) Math.Exp(-4.17 * (Math.Pow(T01, -1.0 / 3.0) - 1.0)));

		    var alpha = 8.686f * frequency * (1.84e-11f * (1f / pressure) * (float) Math.Sqrt(T01) +
		                                      (float) Math.Pow(T01, -2.5) *
		                                      (0.01275f * (float) Math.Exp(-2239.1f / temperature) * 1f /
		                                       (frO + frequency / frO)
		                                       + 0.1068f * (float) Math.Exp(-3352.0f / temperature) * 1f /
		                                       (frN + frequency / frN)));

		    // This turns the dB loss over the distance into a linear gain. For alpha*distance = 6
		    // dB the gain is about 0.50, and a distance of 0 gives 1.
		    return (float) Math.Pow(10, -(alpha * distance) / 20.0f);
		}

		/// <summary>
		/// Barriers the DB attenuation.
		/// </summary>
		/// <returns>The DB attenuation.</returns>
		/// <param name="barrierDensity">Barrier density.</param>
		/// <param name="barrierThickness">Barrier thickness.</param>
		public static float BarrierDBAttenuation(float barrierDensity, float barrierThickness) {
			
			// Math.Log is the natural log, so density*thickness must be positive. For a product of
			// 10: 2.303*7 + 10 = 26.1 dB.
			return (float)Math.Log(barrierDensity * barrierThickness) * 7f + 10f;
		}

	    public static float BarrierFrequencyGain(float dBAttenuation, float frequency)
	    {
			// Frequency must be positive for the log. For 20 dB at 1000 Hz the exponent is -(20 +
			// 39.86 - 37)/20, which gives a gain of about 0.072.
			return (float) Math.Pow(10, -(dBAttenuation + (float)Math.Log(frequency) * 5.77078f - 37f) / 20f);
	    }

	    public static float TrisArea(Vector3 p1, Vector3 p2, Vector3 p3)
	    {
		    var a = Vector3.Distance(p1, p2);
		    var b = Vector3.Distance(p2, p3);
		    var c = Vector3.Distance(p3, p1);
         
		    // Heron's formula; sides 3, 4, 5 give s = 6 and an area of sqrt(6*3*2*1) = 6.
		    var s = (a + b + c) * 0.5f;
		    var area = s * (s - a) * (s - b) * (s - c);
		    // For degenerate triangles, float round-off can push the product slightly below zero,
		    // so 0 is returned instead of NaN.
		    return area > 0 ? (float)Math.Sqrt(area) : 0;
	    }

		public static float PyramidVolume(Vector3 origin, Vector3 b, Vector3 c, Vector3 d)
		{
		 //the triple product returns the volume of the
		 //parallelepiped spanned by A,B and C.
			 Vector3 a = b - origin,
				    c1 = c - origin,
				    d1 = d - origin;
   
		    // The tetrahedron is a sixth of the parallelepiped. Abs makes the result independent
		    // of winding, and unit axes give 0.16666.
		    return Math.Abs(0.16666f * Vector3.Dot(a , Vector3.Cross(c1, d1)));
		}
    }
}
