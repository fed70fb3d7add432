using System;
using System.Collections.Generic;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Full metadata payload: dimensions, members, substitution variables,
    /// and application name.
    /// </summary>
    public class ApplicationMetadata
    {
        public string AppName { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<Dimension> Dimensions { get; set; } = new List<Dimension>();

        /// <summary>
        /// Keys are case-sensitive, so names differing only in case are kept as separate variables.
        /// </summary>
        public Dictionary<string, string> SubstitutionVariables { get; set; }
            = new Dictionary<string, string>();
    }

    /// <summary>
    /// EPM Planning dimension with its members.
    /// </summary>
    public class Dimension
    {
        public string Name { get; set; }
        public List<Member> Members { get; set; } = new List<Member>();

        /// <summary>
        /// The job path tags a dimension with no cube columns as "Common/All"; the snapshot path
        /// leaves this list empty.
        /// </summary>
        public List<string> PlanTypes { get; set; } = new List<string>();
    }

    /// <summary>
    /// EPM Planning member with its common properties.
    /// </summary>
    public class Member
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string DataType { get; set; }
        public string Formula { get; set; }

        public string Parent { get; set; }
        public string DataStorage { get; set; }
        /// <summary>
        /// False when the source has no two-pass column.
        /// </summary>
        public bool TwoPassCalculation { get; set; }
    }

    /// <summary>
    /// Result of a member search across metadata dimensions.
    /// </summary>
    public class MemberSearchResult
    {
        public string MemberName { get; set; }
        public string Alias { get; set; }
        public string Dimension { get; set; }
    }
}
