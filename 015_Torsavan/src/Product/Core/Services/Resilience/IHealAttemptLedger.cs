namespace Torsavan.Product.Core.Services.Resilience
{
    /// <summary>
    /// Persistent record of repair attempts per Office application and ProgId, kept across boots so
    /// <see cref="DemotedAddinHealer"/> can stop after <see cref="DemotedAddinHealer.MaxConsecutiveRepairs"/>.
    /// </summary>
    public interface IHealAttemptLedger
    {
        /// <summary>The entry for one add-in, or <see cref="HealAttempt.None"/> when there is none.</summary>
        HealAttempt Read(string officeApp, string progId);

        /// <summary>Replaces the entry for one add-in.</summary>
        void Write(string officeApp, string progId, HealAttempt attempt);

        /// <summary>Removes the entry for one add-in.</summary>
        void Clear(string officeApp, string progId);
    }
}
