// Stand-in for the outside namespace OSGeo.FDO.Commands.Schema.
using OSGeo.FDO.Connections;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.Commands.Schema
{
    /// <summary>
    /// Describes the whole store, taking no schema or class names.
    /// </summary>
    public interface IDescribeSchema : ICommand
    {
        FeatureSchemaCollection Execute();
    }

    internal sealed class DescribeSchemaCommand : IDescribeSchema
    {
        private readonly IConnectionImp connection;

        internal DescribeSchemaCommand(IConnectionImp connection)
        {
            this.connection = connection;
        }

        public FeatureSchemaCollection Execute()
        {
            return SqliteStore.Describe(this.connection);
        }

        public void Dispose()
        {
        }
    }
}
