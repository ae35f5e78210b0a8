/*
 * Describes a gas by its molar mass and adiabatic index, and provides a fixed table of predefined
 * gases in GASSES. Values are set only through the constructor, while the private serialized
 * fields let Unity store them. Equality compares all three fields exactly, so floats that differ
 * only by rounding count as different gases. The hash XORs the enum's integer value with the hash
 * of mass plus index. For example, Nitrogen combines its enum value with the hash of 29.4f, which
 * keeps equal values hashing alike.
 */
using System;
using UnityEngine;

namespace Gartelin.BullRoarer.Runtime
{
	[Serializable]
	public struct GasProperties : IEquatable<GasProperties>
	{
		public static readonly GasProperties[] GASSES = {
			new GasProperties(Gas.Void,                    0.0f,             0.0f),
			new GasProperties(Gas.Hydrogen,                2.00f,            1.410f),
			new GasProperties(Gas.Hydrogen75Helium25,      2.50f,            1.470f),
			new GasProperties(Gas.Helium,                  4.00f,            1.660f),
			new GasProperties(Gas.Methane,                16.00f,            1.320f),
			new GasProperties(Gas.Nitrogen,               28.00f,             1.400f),
			new GasProperties(Gas.Air,                    28.97f,             1.400f),
			new GasProperties(Gas.Oxygen,                 32.00f,             1.400f),
			new GasProperties(Gas.Ozone,                  48.00f,             1.400f),
			new GasProperties(Gas.Heptane,               100.20f,             1.050f),
			new GasProperties(Gas.SulfurHexafluoride,    146.06f,             1.110f),
			new GasProperties(Gas.Radon,                 210.00f,             1.660f),
			new GasProperties(Gas.TungstenHexafluoride,  297.83f,             1.100f)
		};

		[SerializeField]
		private Gas gas;

		[SerializeField]
		private float molarMass;

		[SerializeField]
		private float adiabaticIndex;

		public GasProperties(Gas gas, float molarMass, float adiabaticIndex)
		{
			this.gas = gas;
			this.molarMass = molarMass;
			this.adiabaticIndex = adiabaticIndex;
		}

		public Gas Gas { get { return gas; } }
		public float MolarMass { get { return molarMass; } }
		public float AdiabaticIndex { get { return adiabaticIndex; } }

		public bool Equals(GasProperties other)
		{
			return gas == other.gas && molarMass == other.molarMass && adiabaticIndex == other.adiabaticIndex;
		}

		public override int GetHashCode()
		{
			return ((int)gas) ^ (molarMass + adiabaticIndex).GetHashCode();
		}
	}
}
