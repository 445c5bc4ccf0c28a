/*
 * Wraps one platform's IO work behind a fixed set of public calls, each a one-line pass-through to
 * a matching protected abstract On* method. The base adds no checks, locking or state of its own,
 * so every result, including null or an error response, comes straight from the subclass. Init
 * hands over the hardware information, and the Retrieve, Get and Set calls after it depend on
 * whatever the subclass set up there.
 */
using Tallelor.System.Hardware;

namespace Tallelor.Services.IO
{
    /// <summary>
    /// Platform side of the IO service: holds the pin lists built from the hardware profile and
    /// forwards each service request to the platform's On* method.
    /// </summary>
    internal abstract class IOServiceImplementationBase
    {
        /// <summary>
        /// Created empty here and never added to by the base, so what these lists hold depends
        /// entirely on the subclass.
        /// </summary>
        protected AnalogInputList _analogInList = new AnalogInputList();
        protected AnalogOutputList _analogOutList = new AnalogOutputList();
        protected DigitalInputList _digitalInList = new DigitalInputList();
        protected DigitalOutputList _digitalOutList = new DigitalOutputList();

        /// <summary>
        /// Passes the hardware information on unchanged; nothing in the base stops a Retrieve, Get
        /// or Set call from arriving before Init.
        /// </summary>
        public void Init(IOHardwareInfo ioInfo) => OnHandleInit(ioInfo);
        public AnalogInputList RetrieveAnalogInputs() => OnRetrieveAnalogInputs();
        public AnalogOutputList RetrieveAnalogOutputs() => OnRetrieveAnalogOutputs();
        public DigitalInputList RetrieveDigitalInputs() => OnRetrieveDigitalInputs();
        public DigitalOutputList RetrieveDigitalOutputs() => OnRetrieveDigitalOutputs();
        public GetInputResponse GetDigitalInput(DigitalInput d) => OnGetDigitalInput(d);
        public GetInputResponse GetAnalogInput(AnalogInput a) => OnGetAnalogInput(a);
        public SetOutputResponse SetDigitalOut(DigitalOutput d) => OnSetDigitalOut(d);
        public SetOutputResponse SetAnalogOut(AnalogOutput a) => OnSetAnalogOut(a);

        protected abstract void OnHandleInit(IOHardwareInfo IOInfo);
        protected abstract AnalogInputList OnRetrieveAnalogInputs();
        protected abstract AnalogOutputList OnRetrieveAnalogOutputs();
        protected abstract DigitalInputList OnRetrieveDigitalInputs();
        protected abstract DigitalOutputList OnRetrieveDigitalOutputs();
        protected abstract GetInputResponse OnGetDigitalInput(DigitalInput d);
        protected abstract GetInputResponse OnGetAnalogInput(AnalogInput a);
        protected abstract SetOutputResponse OnSetDigitalOut(DigitalOutput d);
        protected abstract SetOutputResponse OnSetAnalogOut(AnalogOutput a);
    }
}
