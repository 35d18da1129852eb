// Stand-in for the outside namespace Autodesk.Map.IM.FeatureRules.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.FeatureRules
{
    public class FeatureRulePlugInHandler
    {
        public RuleEngine Engine { get { throw new NotSupportedException(); } }
    }

    public interface IRuleEntity
    {

    }

    public class RuleEngine
    {
        public void AttachRule(IRuleEntity rule)
        {
            throw new NotSupportedException();
        }

        public void DetachRules()
        {
            throw new NotSupportedException();
        }

        public ICollection<IRuleEntity> GetRules()
        {
            throw new NotSupportedException();
        }
    }
}
