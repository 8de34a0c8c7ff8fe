// Stand-in for the GSF library: only the GSF.Units members that the EvdaLia adapters call.
using System;

namespace GSF.Units
{
    /// <summary>
    /// An angle in radians.
    /// </summary>
    public struct Angle
    {
        private const double FullTurn = 2.0D * Math.PI;

        private readonly double m_radians;

        private Angle(double radians)
        {
            m_radians = radians;
        }

        public static Angle FromDegrees(double degrees) => new Angle(degrees * Math.PI / 180.0D);

        public double ToDegrees() => m_radians * 180.0D / Math.PI;

        public static Angle operator -(Angle left, Angle right) => new Angle(left.m_radians - right.m_radians);

        /// <summary>
        /// Moves the angle by whole turns into [minValue, minValue + 360°), or (minValue, minValue + 360°] when inclusive.
        /// </summary>
        public Angle ToRange(Angle minValue, bool inclusive)
        {
            double offset = (m_radians - minValue.m_radians) % FullTurn;

            if (offset < 0.0D || (inclusive && offset == 0.0D))
                offset += FullTurn;

            return new Angle(minValue.m_radians + offset);
        }
    }
}

namespace GSF.Units.EE
{
    public enum SignalKind
    {
        Unknown,
        Status
    }

    public static class SignalKindExtensions
    {
        /// <summary>
        /// Gets the kind of a metadata row's SignalType: FLAG (status flags) is <see cref="SignalKind.Status"/>.
        /// </summary>
        public static SignalKind ParseSignalKind(this string signalType) =>
            string.Equals(signalType, "FLAG", StringComparison.OrdinalIgnoreCase) ? SignalKind.Status : SignalKind.Unknown;
    }
}
