// Stand-in for the outside namespace Autodesk.Map.IM.Data.Jobs3.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Data.Jobs3
{
    public class JobPerimeter
    {

    }
}
