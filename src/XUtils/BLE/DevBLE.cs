/*
 * Holds a discovered device as a tree: the device lists its services, and each service lists its
 * characteristics. Platform handles are kept as plain objects.
 */
using System;
using System.Collections.Generic;

namespace XUtils.BLE
  {
  public class DevBLE
    {
    /// <summary>
    /// Starts null rather than empty, so code that walks the tree must check it first.
    /// </summary>
    public List<DevService> services = null;
    }

  public class DevService
    {
    public Guid guid;
    public string guidStr = String.Empty;
    public string Name = String.Empty;
    public object bleService = null;
    public List<DevCharacteristic> chars = null;
    }

  public class DevCharacteristic
    {
    public Guid guid = Guid.Empty;
    public string guidStr = String.Empty;
    public string Name { get; set; } = String.Empty;
    public object bleChar = null;
    public delegate void DelReceiveData(byte[] data);
    /// <summary>
    /// Stays null until a handler is assigned, so callers must check it before invoking.
    /// </summary>
    public DelReceiveData OnReceiveData = null;
    public enum EnType
      {
      None,
      Notify
      }
    public EnType type = EnType.None;
    }
  }
