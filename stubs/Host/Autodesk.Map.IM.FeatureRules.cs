// Stand-in for the outside namespace Autodesk.Map.IM.FeatureRules.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Tools.Extensions;

namespace Autodesk.Map.IM.FeatureRules
{
    public class FeatureRulePlugInHandler
    {
        private readonly RuleEngine engine;

        internal FeatureRulePlugInHandler(RuleEngine engine)
        {
            this.engine = engine;
        }

        public RuleEngine Engine { get { return this.engine; } }
    }

    public interface IRuleEntity
    {

    }

    // The rules attached to one document.
    public class RuleEngine
    {
        private readonly List<IRuleEntity> rules = new List<IRuleEntity>();

        public void AttachRule(IRuleEntity rule)
        {
            this.rules.Put(rule);
        }

        public void DetachRules()
        {
            this.rules.Clear();
        }

        // A copy: detaching the rules leaves the returned collection as it was.
        public ICollection<IRuleEntity> GetRules()
        {
            return new List<IRuleEntity>(this.rules);
        }
    }
}
