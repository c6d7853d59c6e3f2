using System;
using UnityEngine.Events;

// What the online services tell their listeners: success, and a message
[Serializable]
public class OnlineServicesResultCallback : UnityEvent<bool, string>
{
}
