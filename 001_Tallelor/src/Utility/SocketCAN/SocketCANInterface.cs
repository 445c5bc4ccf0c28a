using System;
using SocketCANSharp;
using System.Diagnostics.CodeAnalysis;

namespace Tallelor.Utility.SocketCAN
{
  /// <summary>
  /// Provides access to the interface name as well as BroadcastMessage and TryBroadcastMessage. These functions are blocking with a timeout even if no response is expected.<para />
  /// </summary>
  [ExcludeFromCodeCoverage]
  public class SocketCANInterface : SocketCANInterfaceBase
  {
    /// <summary>
    /// Instantiates a new SocketCANInterface.
    /// </summary>
    /// <param name="interfaceNameArg">The name of the can interface to send messages on, "can0" for example. Use ifconfig to get a list of can instances on the device.</param>
    public SocketCANInterface(string interfaceNameArg) : base(interfaceNameArg){}

        /// <summary>
    /// Instantiates a new SocketCANInterface with a custom read message timeout value..
    /// </summary>
    /// <param name="interfaceNameArg">The name of the can interface to send messages on, "can0" for example. Use ifconfig to get a list of can instances on the device.</param>
    /// <param name="readTimeoutArg">This specifies the read timeout of the can interface to avoid blocking forever.</param>
    public SocketCANInterface(string interfaceNameArg, TimeSpan readTimeoutArg) : base(interfaceNameArg, readTimeoutArg){}

    /// <summary>
    /// Creates and starts a new SocketCANInterface instance.
    /// </summary>
    /// <param name="interfaceNameArg">The name of the can interface to send messages on, "can0" for example. Use ifconfig to get a list of can instances on the device.</param>
    /// <returns>A SocketCANInterface instance.</returns>
    public static SocketCANInterface StartedSocket(string interfaceNameArg) {
      // Start is called before returning, so the caller receives a started interface.
      SocketCANInterface si = new SocketCANInterface(interfaceNameArg);
      si.Start();
      return si;
    }

    /// <summary>
    /// Creates and starts a new SocketCANInterface instance with a custom read message timeout value.
    /// </summary>
    /// <param name="interfaceNameArg">The name of the can interface to send messages on, "can0" for example. Use ifconfig to get a list of can instances on the device.</param>
    /// <param name="readTimeoutArg">This specifies the read timeout of the can interface to avoid blocking forever.</param>
    /// <returns>A SocketCANInterface instance.</returns>
    public static SocketCANInterface StartedSocket(string interfaceNameArg, TimeSpan readTimeoutArg) {
      // The timeout bounds each read so ReadMessage cannot block indefinitely.
      SocketCANInterface si = new SocketCANInterface(interfaceNameArg, readTimeoutArg);
      si.Start();
      return si;
    }

    /// <summary>
    /// Writes a message on the bus.
    /// </summary>
    /// <param name="msg">The message to write.</param>
    /// <returns>True if the message is published, False otherwise.</returns>
    public bool WriteMessage(CanFrame msg) {
      // Failure to publish is reported only through the return value of TryWriteMessage.
      return this.TryWriteMessage(msg);
    }

    /// <summary>
    /// Reads a message off the bus.
    /// </summary>
    /// <param name="msg">The message that will hold the read results.</param>
    /// <returns>True if the message is read, False otherwise.</returns>
    public bool ReadMessage(ref CanFrame msg) {
      // The frame read is written into the caller's variable through ref. Its identifier carries
      // the extended and RTR flag bits defined in SocketCANInterfaceConsts.
      return this.TryReadMessage(ref msg);
    }
  }

  /// <summary>
  /// Defines common constant values often used in DoCAN interfaces.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public static class SocketCANInterfaceConsts {
    /// <summary>
    /// The mask used to determine if the msg is using an extended CAN msg flag.
    /// </summary>
    public static uint CanFrameExtendedFrameFlag = 0x80000000;

    /// <summary>
    /// The mask used to determine if the msg is using a RTR CAN msg flag.
    /// </summary>
    public static uint CanFrameRTRFrameFlag = 0x40000000;
  }
}
