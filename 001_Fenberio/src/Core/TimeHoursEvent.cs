using System;
using UnityEngine.Events;

namespace Fenberio.Core
{
    /// <summary>
    /// Carries the time of day in hours. A concrete, serializable subclass lets Unity serialize and
    /// show this event in the inspector.
    /// </summary>
    [Serializable]
    public sealed class TimeHoursEvent : UnityEvent<float>
    {
    }
}
