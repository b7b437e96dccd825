/*
 * Gives names to the byte codes of advertising packet block types and to the states a device
 * passes through, both nested in one class.
 */
namespace XUtils.BLE
  {
  public class BLEConsts
    {
    //=========================================================================
    /// <summary>
    /// Advertising Pacets Blocks Types
    /// </summary>
    public enum EnAdvsPaketBlock : byte
      {
      None               = 0x00,

      /// <summary>
      /// 0xFF is the standard BLE advertising data type for a manufacturer-specific data block.
      /// </summary>
      ManufSpecData      = 0xFF,
      }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Device state
    /// </summary>
    public enum EnState
      {
      /// <summary>
      /// An EnState field that has not been set holds None, because 0 is every enum's default.
      /// </summary>
      None                  = 0x00,

      Searching             = 0x01,
      Connecting            = 0x02,
      Connected             = 0x03,
      Disconnecting         = 0x04,
      Disconnected          = 0x05,
      ServsCharsDiscovered  = 0x06,
      }
    //=========================================================================
    }
  }
