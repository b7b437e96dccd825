/*
 * Base for a device record shown in a bound UI. Values builds display lines from Name, Address and
 * Count, and UpDate raises PropertyChanged for Values so that bindings read it again. Subclasses
 * override FromPacket to fill their fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace XUtils.BLE
  {
  //---------------------------------------------------------------------------
  public class DevInfoBase: INotifyPropertyChanged
    {
    //---------------------------------------------------------------------------
    public string           Name     { get; set; } = String.Empty;
    public string           Address  { get; set; } = String.Empty;
    public int              Count    { get; set; } = 0;

    public virtual string[] Values
      {
      get
        {
        // The shared list is cleared on each read and copied out to an array. For example, Name
        // "A", Address "B" and Count 3 give "A / B[3]".
        values.Clear();
        values.Add(Name + " / " + Address + "[" + Count.ToString() + "]");
        return values.ToArray();
        }
      }

    protected List<string> values = new List<string>();

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));


    public virtual void FromPacket(byte[] data, int pos)
      {
      }

    public virtual void UpDate()
      {
      // Setters raise no event, so callers must call UpDate after changing fields.
      OnPropertyChanged("Values");
      }
    //---------------------------------------------------------------------------
    }
  }
