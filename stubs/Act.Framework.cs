// Stand-in for the CRM host's opportunity types (Act.Framework.Opportunities): only the members that
// the plug-in and the example call. Update() saves into this stand-in's memory.
using System.Collections.Generic;

namespace Act.Framework.Opportunities
{
    public enum OpportunityStatus
    {
        Open,
        ClosedWon,
        ClosedLost,
        Inactive
    }

    public class Stage
    {
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    public class Process
    {
        public string Name { get; set; }
        public List<Stage> Stages { get; } = new List<Stage>();
        public override string ToString() => Name;
    }

    public class Opportunity
    {
        public string Name { get; set; }
        public OpportunityStatus Status { get; set; }
        public Stage Stage { get; set; }

        /// <summary>What was last saved, apart from unsaved edits.</summary>
        public OpportunityStatus? SavedStatus { get; private set; }
        public Stage SavedStage { get; private set; }

        public virtual void Update()
        {
            SavedStatus = Status;
            SavedStage = Stage;
        }
    }

    public class OpportunityList : List<Opportunity>
    {
    }
}
