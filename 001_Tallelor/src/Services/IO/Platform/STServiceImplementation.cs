/*
 * Serves IO requests from in-memory lists of pin objects that are built once from IOHardwareInfo.
 * Init must run first; otherwise every lookup reports the pin as not found. The retrieval
 * overrides hand out the inherited list objects themselves. Single-pin requests scan the matching
 * list by pin number and delegate the actual read or write to the stored pin object.
 */
using Tallelor.System;
using System.Timers;
using Tallelor.System.Hardware;
using System.Device.Gpio;

namespace Tallelor.Services.IO.Platform
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal class STServiceImplementation : IOServiceImplementationBase
    {
        /// <summary>
        /// Adds one message object per configured pin, in the order given by IOInfo. It appends
        /// rather than replaces, so a second call would give each pin two entries.
        /// </summary>
        protected override void OnHandleInit(IOHardwareInfo IOInfo)
        {
            foreach (int p in IOInfo.AnalogInputs)
            {
                var analog = new AnalogInput();
                analog.Pin = p;
                _analogInList.AnalogInputs.Add(analog);
            }
            foreach (int p in IOInfo.AnalogOutputs)
            {
                var analog = new AnalogOutput();
                analog.Pin = p;
                _analogOutList.AnalogOutputs.Add(analog);
            }
            foreach (int p in IOInfo.DigitalInputs)
            {
                var digital = new DigitalInput();
                digital.Pin = p;
                _digitalInList.DigitalInputs.Add(digital);
            }
            foreach (int p in IOInfo.DigitalOutputs)
            {
                var digital = new DigitalOutput();
                digital.Pin = p;
                _digitalOutList.DigitalOutputs.Add(digital);
            }
        }

        /// <summary>
        /// This returns the held list rather than a copy. Edits a caller makes change what later
        /// lookups search.
        /// </summary>
        protected override AnalogInputList OnRetrieveAnalogInputs()
        {
            return _analogInList;
        }

        protected override AnalogOutputList OnRetrieveAnalogOutputs()
        {
            return _analogOutList;
        }

        protected override DigitalInputList OnRetrieveDigitalInputs()
        {
            return _digitalInList;
        }

        protected override DigitalOutputList OnRetrieveDigitalOutputs()
        {
            return _digitalOutList;
        }

        /// <summary>
        /// This is a linear scan, and the first matching entry wins. For example, with entries for
        /// pins 3 and 5 and d.Pin 5, the second entry's ReadVolts produces the reply.
        /// </summary>
        protected override GetInputResponse OnGetDigitalInput(DigitalInput d)
        {
            foreach (var pin in _digitalInList.DigitalInputs)
            {
                if (pin.Pin == d.Pin)
                    return pin.ReadVolts();
            }
            // No pin matched, so the reply carries only the error text.
            return new GetInputResponse
            {
                ErrorDescription = "Input Pin Not Found!",
            };
        }

        protected override GetInputResponse OnGetAnalogInput(AnalogInput a)
        {
            foreach (var pin in _analogInList.AnalogInputs)
            {
                if (pin.Pin == a.Pin)
                    return pin.ReadVolts();
            }
            return new GetInputResponse
            {
                ErrorDescription = "Input Pin Not Found!",
            };
        }
        
        /// <summary>
        /// Only d.State is taken from the request. The stored pin object performs the write and
        /// builds the reply.
        /// </summary>
        protected override SetOutputResponse OnSetDigitalOut(DigitalOutput d)
        {
            foreach (var pin in _digitalOutList.DigitalOutputs)
            {
                if (pin.Pin == d.Pin)
                    return pin.SetOutput(d.State);
            }
            return new SetOutputResponse
            {
                ErrorDescription = "Output Pin Not Found!",
            };
        }

        /// <summary>
        /// The requested MilliVolts value is forwarded unchanged to the first stored output with
        /// the same pin number.
        /// </summary>
        protected override SetOutputResponse OnSetAnalogOut(AnalogOutput a)
        {
            foreach (var pin in _analogOutList.AnalogOutputs)
            {
                if (pin.Pin == a.Pin)
                    return pin.SetOutput(a.MilliVolts);
            }
            return new SetOutputResponse
            {
                ErrorDescription = "Output Pin Not Found!",
            };
        }
    }
}
