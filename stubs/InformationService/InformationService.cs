// Stand-in for the platform's information service publish/subscribe: subscribers are kept
// in-process and the indications published to the service are delivered to them.
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.InformationService.Contract2.PubSub;

namespace ValteMex.InformationService.Contract2
{
    /// <summary>
    /// Named values of an indication or of its source instance.
    /// </summary>
    public class PropertyBag : Dictionary<string, object>
    {
    }
}

namespace ValteMex.InformationService.Contract2.PubSub
{
    /// <summary>
    /// Receives the indications of its subscriptions.
    /// </summary>
    public interface INotificationSubscriber
    {
        void OnIndication(string subscriptionId, string indicationType, PropertyBag indicationProperties, PropertyBag sourceInstanceProperties);
    }

    /// <summary>
    /// The in-process subscription list of the information service.
    /// </summary>
    public static class InformationServiceHub
    {
        private static readonly Dictionary<string, KeyValuePair<string, INotificationSubscriber>> subscriptions =
            new Dictionary<string, KeyValuePair<string, INotificationSubscriber>>();

        /// <summary>
        /// Subscribes to one indication type; returns the subscription id.
        /// </summary>
        public static string Subscribe(string indicationType, INotificationSubscriber subscriber)
        {
            string id = Guid.NewGuid().ToString();
            lock (subscriptions)
                subscriptions[id] = new KeyValuePair<string, INotificationSubscriber>(indicationType, subscriber);
            return id;
        }

        public static void Unsubscribe(string subscriptionId)
        {
            lock (subscriptions)
                subscriptions.Remove(subscriptionId);
        }

        /// <summary>
        /// Delivers an indication to every subscriber of its type, as the host's side does.
        /// </summary>
        public static void Publish(string indicationType, PropertyBag indicationProperties, PropertyBag sourceInstanceProperties)
        {
            List<KeyValuePair<string, KeyValuePair<string, INotificationSubscriber>>> targets;
            lock (subscriptions)
                targets = subscriptions.Where(s => s.Value.Key == indicationType).ToList();
            foreach (var target in targets)
                target.Value.Value.OnIndication(target.Key, indicationType, indicationProperties, sourceInstanceProperties);
        }
    }
}

namespace ValteMex.Orion.Core.Common.Indications
{
    public enum IndicationType
    {
        Creation,
        Deletion,
        Modification
    }

    /// <summary>
    /// The information service's names of the indication types.
    /// </summary>
    public static class IndicationHelper
    {
        public static string GetIndicationType(IndicationType type)
        {
            switch (type)
            {
                case IndicationType.Creation: return "System.InstanceCreated";
                case IndicationType.Deletion: return "System.InstanceDeleted";
                default: return "System.InstanceModified";
            }
        }
    }
}
