// Stand-in for the outside namespace OSGeo.FDO.Commands.Schema.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.Commands.Schema
{
    public interface IDescribeSchema : ICommand
    {
        FeatureSchemaCollection Execute();
    }
}
