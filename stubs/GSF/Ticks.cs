// Stand-in for the GSF library: only the members of GSF.Ticks that the EvdaLia adapters call.
using System;

namespace GSF
{
    /// <summary>
    /// A time in 100-nanosecond ticks, the scale of <see cref="DateTime.Ticks"/>.
    /// </summary>
    public struct Ticks : IFormattable
    {
        /// <summary>
        /// Number of ticks in one second.
        /// </summary>
        public const long PerSecond = TimeSpan.TicksPerSecond;

        private readonly long m_value;

        public Ticks(long value)
        {
            m_value = value;
        }

        public static implicit operator Ticks(long value) => new Ticks(value);

        public static implicit operator long(Ticks ticks) => ticks.m_value;

        public static implicit operator TimeSpan(Ticks ticks) => new TimeSpan(ticks.m_value);

        public static Ticks operator +(Ticks left, Ticks right) => new Ticks(left.m_value + right.m_value);

        public static Ticks operator -(Ticks left, Ticks right) => new Ticks(left.m_value - right.m_value);

        /// <summary>
        /// Formats the tick count as the <see cref="DateTime"/> it stands for.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider) => new DateTime(m_value).ToString(format, formatProvider);

        /// <summary>
        /// Gets the offset of each of <paramref name="samplesPerSecond"/> evenly spaced frames within one second.
        /// </summary>
        public static Ticks[] SubsecondDistribution(int samplesPerSecond)
        {
            Ticks[] distribution = new Ticks[samplesPerSecond];

            for (int i = 0; i < samplesPerSecond; i++)
                distribution[i] = i * PerSecond / samplesPerSecond;

            return distribution;
        }
    }
}
