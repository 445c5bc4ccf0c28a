/*
 * Hardware I/O building blocks: ADC channel numbers, a reader that scales one IIO sysfs channel
 * reading, interfaces for analog and digital pin implementations, and protobuf enums for pin level
 * and result code.
 */
using ProtoBuf;

namespace Tallelor.Services.IO
{
    enum ADCInput
    {
        REV_TAG = 0,
        SUPPLY_5V = 1,
        VBAT = 2,
        IGN_PIN = 3,
        AIN1 = 4,
        AIN2 = 5,
        DIN1 = 6,
        DIN2 = 7,
        AIN3 = 8,
        AIN0AngF = 9,
        AIN1CFD = 10
    };

    /// <summary>
    /// Reads the unit's ADC through the IIO sysfs folder: the channel's raw value times the scale.
    /// </summary>
    class ADCUtils
    {
        /// <summary>
        /// Fixed sysfs folder for one ADC device; on a system without it, File.ReadAllText throws
        /// on every read.
        /// </summary>
        private const string adcFolder = "/sys/devices/platform/soc/48003000.adc/48003000.adc:adc@0/iio:device0";

        public float GetVoltsRawValue(ADCInput input)
        {
            // The channel file name uses the enum's numeric value, so VBAT (2) reads
            // in_voltage2_raw; a raw value of 1000 with scale 0.5 returns 500. Invariant culture
            // parses a '.' decimal separator the same way under any system locale.
            var raw = float.Parse(File.ReadAllText(Path.Combine(adcFolder, $"in_voltage{(int)input}_raw")).Trim(), global::System.Globalization.CultureInfo.InvariantCulture);
            var scale = float.Parse(File.ReadAllText(Path.Combine(adcFolder, "in_voltage_scale")).Trim(), global::System.Globalization.CultureInfo.InvariantCulture);
            return raw * scale;
        }
    }

    interface IAnalogOutputImplementation
    {
        SetOutputResponse SetOutput(int pin, double millivolts);
    }

    interface IAnalogInputImplementation
    {
        GetInputResponse ReadVolts(int pin);
    }

    interface IDigitalOutputImplementation
    {
        SetOutputResponse SetOutput(int pin, PinState state);
    }

    interface IDigitalInputImplementation
    {
        GetInputResponse ReadVolts(int pin);
    }

    [ProtoContract]
    public enum PinState
    {
        [ProtoEnum(Name = "LOW")]
        Low = 0,
        [ProtoEnum(Name = "HIGH")]
        High = 1
    }

    [ProtoContract]
    public enum ReturnCode
    {
        [ProtoEnum(Name = "FAILED")]
        Failed = 0,
        [ProtoEnum(Name = "SUCCESS")]
        Success = 1
    }
}
