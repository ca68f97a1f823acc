/*
 * Makes this object follow the highest-weight online proxy, copying its position and rotation each
 * frame. Proxies raise start and stop events: a start switches to that proxy if it outweighs the
 * current one. A stop of the current proxy falls back to the first online proxy in weight order,
 * or to none, which freezes the pointer.
 */
using UnityEngine;

using System.Collections.Generic;

using System.Linq;



public sealed class VRPointer : MonoBehaviour {

  [SerializeField]
  private List<VRPointerProxyBase> _proxyList = new List<VRPointerProxyBase>();

  private VRPointerProxyBase _currentProxy;



  public void Awake() {

    // Sorted descending by Weight, so FirstOrDefault on stop picks the highest-weight online proxy.
    _proxyList.Sort((x, y) => y.Weight.CompareTo(x.Weight));

    _proxyList.ForEach( x => {

      x.ProxyStartEvent += ProxyStartHandler;

      x.ProxyStopEvent += ProxyStopHandler;

      // Handlers are attached before each proxy is enabled.
      x.enabled = true;

    });

  }



  private void ProxyStopHandler(VRPointerProxyBase proxy) {

    if (_currentProxy == proxy) {

      var nextProxy = _proxyList.FirstOrDefault(x => x.Online);

      _currentProxy = nextProxy;

    }

  }



  private void ProxyStartHandler(VRPointerProxyBase proxy) {

    // A proxy of equal weight does not replace the current one.
    if (!_currentProxy || _currentProxy.Weight < proxy.Weight) {

      _currentProxy = proxy;

    }

  }



  private void Update () {

    if (!_currentProxy)

    {

      return;

    }



    transform.position = _currentProxy.transform.position;

    transform.rotation = _currentProxy.transform.rotation;

  }

}
