/*
 * Handles IO requests by keeping lists of pin objects built from IOHardwareInfo during init, and
 * answering every call from those lists. The retrieval overrides return the inherited lists
 * directly. Reads and writes look up a pin by number and let the found object do the work. Unknown
 * pins produce a reply whose only content is an error message.
 */
using Tallelor.System;
using System.Timers;
using Tallelor.System.Hardware;

namespace Tallelor.Services.IO.Platform
{
    internal class WindowsServiceImplementation : IOServiceImplementationBase
    {
        /// <summary>
        /// Each configured pin number becomes a new message object appended to the matching list.
        /// Calling this twice would duplicate every entry, and skipping it leaves all lookups
        /// failing.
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
        /// The same list instance is returned on every call. It is not a snapshot, so callers see
        /// and share later changes.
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
        /// The search stops at the first entry whose Pin equals d.Pin. Any later duplicate is never
        /// read.
        /// </summary>
        protected override GetInputResponse OnGetDigitalInput(DigitalInput d)
        {
            foreach (var pin in _digitalInList.DigitalInputs)
            {
                if (pin.Pin == d.Pin)
                    return pin.ReadVolts();
            }
            // This reply has Value 0 and the default return code. Only the description marks the
            // failure.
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
        /// The request object is not stored. Only its State is passed to the matching stored
        /// output, which returns the reply.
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
        /// a.MilliVolts goes to the first stored analog output with the same pin. If none matches,
        /// the not-found reply below is returned.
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
