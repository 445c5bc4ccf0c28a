/*
 * Defines four protobuf-serializable I/O points: analog input, analog output, digital input and
 * digital output. Each carries a pin number and a name, and picks a platform backend in its
 * constructor from SystemInfo.CurrentPlatform. Its read or set call forwards the pin to that
 * backend. On OpenViewLinux the RCD backends either read an ADC channel and scale it by a
 * constant, or drive a GPIO line through libgpiod. The Windows64 backends only return responses
 * that carry an error description, and any other platform makes construction throw
 * PlatformNotSupportedException.
 */
using Tallelor.System;
using ProtoBuf;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Tallelor.Services.IO
{
    /// <summary>
    /// Serializes Pin as field 1 and Name as field 2. The backend held in _implementation is chosen
    /// once, at construction, and is not part of the serialized data.
    /// </summary>
    [ProtoContract]
    public class AnalogInput : IExtensible
    {
        //=====================================================================================================================
        #region Properties

        [ProtoMember(1, Name = @"pin")]
        public int Pin { get; set; }

        /// <summary>
        /// DefaultValue("") matches the initializer, so protobuf-net treats an empty name as the
        /// default and does not write it.
        /// </summary>
        [ProtoMember(2, Name = @"name")]
        [DefaultValue("")]
        public string Name { get; set; } = "";

        #endregion
        //=====================================================================================================================
        #region Fields and Contructors

        private IAnalogInputImplementation? _implementation;
        /// <summary>
        /// Keeps fields read from the wire that this contract does not declare, so a
        /// read-then-write round trip preserves them; GetExtensionObject hands this slot to
        /// protobuf-net.
        /// </summary>
        private IExtension? __pbn__extensionData;

        /// <summary>
        /// This constructor is the only place that assigns _implementation, and GetInterop either
        /// returns an object or throws, which is why ReadVolts can use the null-forgiving operator.
        /// </summary>
        public AnalogInput()
        {
            _implementation = GetInterop();
        }

        /// <summary>
        /// Builds a new backend on every call. It is internal static, so other code can get a
        /// backend without creating an AnalogInput.
        /// </summary>
        internal static IAnalogInputImplementation GetInterop()
        {
            IAnalogInputImplementation interop;

            switch (SystemInfo.CurrentPlatform)
            {
                case PlatformFamily.Windows64:
                    interop = new WinAnalogInput();
                    break;
                case PlatformFamily.OpenViewLinux:
                    interop = new RCDAnalogInput();
                    break;
                default:
                    // An unrecognised platform fails here rather than leaving a null backend that
                    // would fail later on first use.
                    throw new PlatformNotSupportedException();
            }

            return interop;
        }

        #endregion
        //=====================================================================================================================
        #region Methods

        internal GetInputResponse ReadVolts()
        {
            // Whatever the backend returns is passed through unchanged; on Windows64 that is a
            // placeholder value together with an error description.
            return _implementation!.ReadVolts(Pin);
        }

        /// <summary>
        /// Implemented explicitly so protobuf-net can reach the extension slot without exposing it
        /// on the public surface.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData!, createIfMissing);
        #endregion
    }

    /// <summary>
    /// Same pattern as AnalogInput, with a third serialized field for a voltage and an output
    /// backend instead of an input one.
    /// </summary>
    [ProtoContract]
    public class AnalogOutput : IExtensible
    {
        //=====================================================================================================================
        #region Properties

        [ProtoMember(1, Name = @"pin")]
        public int Pin { get; set; }

        [ProtoMember(2, Name = @"name")]
        [DefaultValue("")]
        public string Name { get; set; } = "";

        /// <summary>
        /// SetOutput takes its millivolts from its argument, so this property is only carried
        /// through serialization.
        /// </summary>
        [ProtoMember(3, Name = @"milli_volts")]
        public double MilliVolts { get; set; }

        #endregion
        //=====================================================================================================================
        #region Fields and Constructors

        private IAnalogOutputImplementation? _implementation;
        private IExtension? __pbn__extensionData;

        public AnalogOutput()
        {
            _implementation = GetInterop();
        }

        internal static IAnalogOutputImplementation GetInterop()
        {
            IAnalogOutputImplementation interop;

            switch (SystemInfo.CurrentPlatform)
            {
                case PlatformFamily.Windows64:
                    interop = new WinAnalogOutput();
                    break;
                case PlatformFamily.OpenViewLinux:
                    interop = new RCDAnalogOutput();
                    break;
                default:
                    throw new PlatformNotSupportedException();
            }

            return interop;
        }

        #endregion
        //=====================================================================================================================
        #region Methods

        internal SetOutputResponse SetOutput(double millivolts)
        {
            // The backend decides what happens; on both shown platforms the call touches no
            // hardware and the response only describes the missing support.
            return _implementation!.SetOutput(Pin, millivolts);
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData!, createIfMissing);
        #endregion
    }

    /// <summary>
    /// Same shape as AnalogInput, but it resolves a digital-input backend, whose RCD version reads
    /// different ADC channels with a different scale.
    /// </summary>
    [ProtoContract]
    public class DigitalInput : IExtensible
    {
        //=====================================================================================================================
        #region Properties

        [ProtoMember(1, Name = @"pin")]
        public int Pin { get; set; }

        [ProtoMember(2, Name = @"name")]
        [DefaultValue("")]
        public string Name { get; set; } = "";

        #endregion
        //=====================================================================================================================
        #region Fields and Constructors

        private IDigitalInputImplementation? _implementation;
        private IExtension? __pbn__extensionData;

        public DigitalInput()
        {
            _implementation = GetInterop();
        }

        internal static IDigitalInputImplementation GetInterop()
        {
            IDigitalInputImplementation interop;

            switch (SystemInfo.CurrentPlatform)
            {
                case PlatformFamily.Windows64:
                    interop = new WinDigitalInput();
                    break;
                case PlatformFamily.OpenViewLinux:
                    interop = new RCDDigitalInput();
                    break;
                default:
                    throw new PlatformNotSupportedException();
            }

            return interop;
        }

        #endregion
        //=====================================================================================================================
        #region Methods

        internal GetInputResponse ReadVolts()
        {
            return _implementation!.ReadVolts(Pin);
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData!, createIfMissing);
        #endregion
    }

    /// <summary>
    /// Digital counterpart of AnalogOutput; field 3 carries a PinState.
    /// </summary>
    [ProtoContract]
    public class DigitalOutput : IExtensible
    {
        //=====================================================================================================================
        #region Properties

        [ProtoMember(1, Name = @"pin")]
        public int Pin { get; set; }

        [ProtoMember(2, Name = @"name")]
        [DefaultValue("")]
        public string Name { get; set; } = "";

        /// <summary>
        /// SetOutput writes the state passed to it, not this property.
        /// </summary>
        [ProtoMember(3, Name = @"state")]
        public PinState State { get; set; }

        #endregion
        //=====================================================================================================================
        #region Fields and Constructors

        private IDigitalOutputImplementation? _implementation;
        private IExtension? __pbn__extensionData;

        public DigitalOutput()
        {
            _implementation = GetInterop();
        }

        internal static IDigitalOutputImplementation GetInterop()
        {
            IDigitalOutputImplementation interop;

            switch (SystemInfo.CurrentPlatform)
            {
                case PlatformFamily.Windows64:
                    interop = new WinDigitalOutput();
                    break;
                case PlatformFamily.OpenViewLinux:
                    interop = new RCDDigitalOutput();
                    break;
                default:
                    throw new PlatformNotSupportedException();
            }

            return interop;
        }

        #endregion
        //=====================================================================================================================
        #region Methods

        internal SetOutputResponse SetOutput(PinState state)
        {
            return _implementation!.SetOutput(Pin, state);
        }

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData!, createIfMissing);
        #endregion
    }

    /// <summary>
    /// Turns a raw ADC reading into a pin voltage by multiplying it by a fixed factor; a new
    /// ADCUtils is created on every read.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class RCDAnalogInput : IAnalogInputImplementation
    {
        //=================================================================================================================
        #region Fields and Constructors

        private const double _ainVoltageDivider = 1.51;
    
        #endregion
        //=================================================================================================================           
        #region Methods

        public GetInputResponse ReadVolts(int pin)
        {
            // Only pin 1 selects AIN0AngF; every other value, including 0, 2 or a negative number,
            // reads AIN1CFD.
            var input = pin == 1 ? ADCInput.AIN0AngF : ADCInput.AIN1CFD;
            var adc = new ADCUtils();
            var rsp = new GetInputResponse();
            var raw_value = adc.GetVoltsRawValue(input);

            // Worked example: a raw reading of 2.0 gives 2.0 × 1.51 = 3.02.
            rsp.Value = raw_value * _ainVoltageDivider;
            // Success is set unconditionally, because nothing here inspects the raw reading.
            rsp.Ret = ReturnCode.Success;
            return rsp;
        }
    
        #endregion
    }
    /// <summary>
    /// No hardware is touched; the response carries only a description, and its Ret and Pin stay at
    /// whatever SetOutputResponse initialises them to.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class RCDAnalogOutput : IAnalogOutputImplementation
    {
        //=====================================================================================================================
        #region Methods

        public SetOutputResponse SetOutput(int pin, double millivolts)
        {
            var rsp = new SetOutputResponse();
            rsp.ErrorDescription = "No Analog Outputs On RCD Hardware!";
            return rsp;
        }
    
        #endregion
    }
    /// <summary>
    /// Same flow as RCDAnalogInput, but on channels AIN2 and AIN3 and with a larger scale factor.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class RCDDigitalInput : IDigitalInputImplementation
    {
        //=================================================================================================================
        #region Fields and Constructors

        private const double _dinVoltageDivider = 14.355481727574752;
    
        #endregion
        //=================================================================================================================           
        #region Methods

        public GetInputResponse ReadVolts(int pin)
        {
            // Pin 1 maps to AIN2, and any other pin number maps to AIN3.
            var input = pin == 1 ? ADCInput.AIN2 : ADCInput.AIN3;
            var adc = new ADCUtils();
            var rsp = new GetInputResponse();
            var raw_value = adc.GetVoltsRawValue(input);

            // Worked example: a raw reading of 0.5 gives about 0.5 × 14.3555 ≈ 7.18.
            rsp.Value = raw_value * _dinVoltageDivider;
            rsp.Ret = ReturnCode.Success;
            return rsp;
        }
    
        #endregion
    }
    [ExcludeFromCodeCoverage]
    internal class RCDDigitalOutput : IDigitalOutputImplementation
    {
        //=====================================================================================================================
        #region Methods

        public SetOutputResponse SetOutput(int pin, PinState state)
        {
            var gpioChip = pin == 1 ? 4 : 6;
            var gpioNum = pin == 1 ? 8 : 9;
            // Only PinState.High drives the line high; every other PinState value writes Low.
            var pinState = state == PinState.High ? global::System.Device.Gpio.PinValue.High : global::System.Device.Gpio.PinValue.Low;

            // A fresh libgpiod driver and controller are built for the selected chip on every
            // call, so no GPIO state is held between calls.
            global::System.Device.Gpio.Drivers.LibGpiodDriver c = new global::System.Device.Gpio.Drivers.LibGpiodDriver(gpioChip);
            global::System.Device.Gpio.GpioController d = new global::System.Device.Gpio.GpioController(c);

            // The line must be opened as an output before Write will accept it, and ClosePin
            // releases it so the next call can open it again.
            d.OpenPin(gpioNum, global::System.Device.Gpio.PinMode.Output);
            d.Write(gpioNum, pinState);
            d.ClosePin(gpioNum);
            var rsp = new SetOutputResponse();
            // The response echoes the caller's pin number rather than the chip or line number
            // used.
            rsp.Pin = pin;
            rsp.Ret = ReturnCode.Success;
            return rsp;
        }
    
        #endregion
    }
    /// <summary>
    /// Returns a synthetic value of pin × 0.5 (pin 3 gives 1.5) alongside an error description; Ret
    /// is not assigned.
    /// </summary>
    internal class WinAnalogInput : IAnalogInputImplementation
    {
        //=====================================================================================================================
        #region Methods

        public GetInputResponse ReadVolts(int pin)
        {
            var rsp = new GetInputResponse();
            rsp.Value = pin * 0.5;
            rsp.ErrorDescription = "Windows Analog Inputs Not Implemented";
            return rsp;
        }
    
        #endregion
    }
    /// <summary>
    /// Touches nothing and reports only an error description.
    /// </summary>
    internal class WinAnalogOutput : IAnalogOutputImplementation
    {
        //=====================================================================================================================
        #region Methods

        public SetOutputResponse SetOutput(int pin, double millivolts)
        {
            var rsp = new SetOutputResponse();
            rsp.ErrorDescription = "Windows Analog Outputs Not Implemented";
            return rsp;
        }
    
        #endregion
    }
    /// <summary>
    /// Mirrors WinAnalogInput: the value is pin × 0.5 and the description says the feature is not
    /// available.
    /// </summary>
    internal class WinDigitalInput : IDigitalInputImplementation
    {
        //=====================================================================================================================
        #region Methods

        public GetInputResponse ReadVolts(int pin)
        {
            var rsp = new GetInputResponse();
            rsp.Value = pin * 0.5;
            rsp.ErrorDescription = "Windows Digital Inputs Not Implemented";
            return rsp;
        }
    
        #endregion
    }
    /// <summary>
    /// Returns a response with only an error description; the pin and state are ignored.
    /// </summary>
    internal class WinDigitalOutput : IDigitalOutputImplementation
    {
        //=====================================================================================================================
        #region Methods

        public SetOutputResponse SetOutput(int pin, PinState state)
        {
            var rsp = new SetOutputResponse();
            rsp.ErrorDescription = "Windows Digital Outputs Not Implemented";
            return rsp;
        }
    
        #endregion
    }
}
