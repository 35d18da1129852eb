/*
 * Pairs a feature awaiting synchronization with the SynchronizationType operation to apply. Both
 * are set once in the constructor and are read-only to other classes.
 */
using Exchanger = Autodesk.Gis.Map.Platform.DataExchange;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    public class FeatureToBeSynchronizedEventArgs
    {
        public FeatureToBeSynchronizedEventArgs(Exchanger.IFeatureToBeEventArgs featureArgs, SynchronizationType operation)
        {
            this.FeatureToSynchronize = featureArgs;
            this.Operation = operation;
        }

        public Exchanger.IFeatureToBeEventArgs FeatureToSynchronize { get; private set; }

        public SynchronizationType Operation { get; private set; }

    }

}
