/*
 * View model for one CAN calibration message in the message list and its edit form. The message's
 * own fields write straight through to its MessageDefinition. The signal fields go through Get and
 * Set, which act on SelectedSignal and do nothing when no signal is selected. Signals is a
 * separate observable copy of the definition's signal list, and AddSignal and RemoveSignal change
 * both lists so they stay in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Tallelor.Services.Can;
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// One message of a CAN calibration in the message list and its edit form: the message fields,
    /// its signals, and the selected signal's fields, value table and multiplexing. A new message
    /// is added to the calibration here, since RemoveItem and Save work on the calibration's list.
    /// </summary>
    internal class MessageViewModel : ChildViewModelBase<MainViewModel>
    {
        /// <summary>
        /// Drives only the list colours; it is set from outside this class.
        /// </summary>
        bool isSelected;
        MessageSignalDefinition selectedSignal;

        public MessageViewModel(MainViewModel parentViewModel, CanSetupViewModel canSetup, MessageDefinition definition) : base(parentViewModel)
        {
            // A null definition means "new message". A new message takes the highest existing Id
            // plus one, or 1 when there are none, e.g. Ids 3 and 7 give Id 8 named "Message8",
            // with an 8-byte Dlc.
            if (definition == null)
            {
                var messages = canSetup.CanClientCalibration.Messages;
                definition = new MessageDefinition() { Id = messages.Count == 0 ? 1 : messages.Max(x => x.Id) + 1, Dlc = 8 };
                definition.Name = $"Message{definition.Id}";
                messages.Add(definition);
            }
            MessageDefinition = definition;
            // A copy of the definition's list. Adding to or removing from one list does not change
            // the other, so each change has to be made to both.
            Signals = new ObservableCollection<MessageSignalDefinition>(definition.Signals);
            SelectedSignal = Signals.FirstOrDefault();
        }

        internal MessageDefinition MessageDefinition { get; }

        /// <summary>
        /// IconColor and BackColor are computed from IsSelected, so their change notices are raised
        /// here as well.
        /// </summary>
        public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged(); OnPropertyChanged(nameof(IconColor)); OnPropertyChanged(nameof(BackColor)); } }
        public IBrush IconColor => IsSelected ? Brushes.White : Brushes.DimGray;
        public IBrush BackColor => IsSelected ? Brushes.SteelBlue : Brushes.WhiteSmoke;

        /// <summary>
        /// Every enum value, offered as the choices for the form's pickers.
        /// </summary>
        public MessageType[] MessageTypes => Enum.GetValues<MessageType>();
        public Tallelor.System.ByteOrder[] ByteOrders => Enum.GetValues<Tallelor.System.ByteOrder>();
        public Tallelor.Services.Can.ValueType[] ValueTypes => Enum.GetValues<Tallelor.Services.Can.ValueType>();
        public MuxRole[] MuxRoles => Enum.GetValues<MuxRole>();

        public uint Id { get => MessageDefinition.Id; set { MessageDefinition.Id = value; OnPropertyChanged(); } }
        public string Name { get => MessageDefinition.Name; set { MessageDefinition.Name = value; OnPropertyChanged(); } }
        public string Comment { get => MessageDefinition.Comment; set { MessageDefinition.Comment = value; OnPropertyChanged(); } }
        public uint Dlc { get => MessageDefinition.Dlc; set { MessageDefinition.Dlc = value; OnPropertyChanged(); } }
        public MessageType MessageType { get => MessageDefinition.MessageType; set { MessageDefinition.MessageType = value; OnPropertyChanged(); } }
        public uint CycleTime { get => MessageDefinition.CycleTime; set { MessageDefinition.CycleTime = value; OnPropertyChanged(); } }
        public int TransmitterNodeId { get => MessageDefinition.TransmitterNodeId; set { MessageDefinition.TransmitterNodeId = value; OnPropertyChanged(); } }

        public ObservableCollection<MessageSignalDefinition> Signals { get; }

        /// <summary>
        /// The signal the fields below edit; a change refreshes all of them.
        /// </summary>
        public MessageSignalDefinition SelectedSignal { get => selectedSignal; set { selectedSignal = value; OnPropertyChanged(null); } }

        public bool HasSignal => SelectedSignal != null;
        /// <summary>
        /// With no selected signal, these getters return the type's default (null or 0) and the
        /// setters are ignored.
        /// </summary>
        public string SignalName { get => Get(x => x.Name); set => Set(x => x.Name = value); }
        public string SignalComment { get => Get(x => x.Comment); set => Set(x => x.Comment = value); }
        public uint StartBit { get => Get(x => x.StartBit); set => Set(x => x.StartBit = value); }
        public uint BitLength { get => Get(x => x.BitLength); set => Set(x => x.BitLength = value); }
        public Tallelor.System.ByteOrder ByteOrder { get => Get(x => x.ByteOrder); set => Set(x => x.ByteOrder = value); }
        public Tallelor.Services.Can.ValueType ValueType { get => Get(x => x.ValueType); set => Set(x => x.ValueType = value); }
        public double Scale { get => Get(x => x.Scale); set => Set(x => x.Scale = value); }
        public double Offset { get => Get(x => x.Offset); set => Set(x => x.Offset = value); }
        public double Minimum { get => Get(x => x.Minimum); set => Set(x => x.Minimum = value); }
        public double Maximum { get => Get(x => x.Maximum); set => Set(x => x.Maximum = value); }
        public double DefaultValue { get => Get(x => x.DefaultValue); set => Set(x => x.DefaultValue = value); }
        public string Unit { get => Get(x => x.Unit); set => Set(x => x.Unit = value); }
        public MuxRole MuxRole { get => Get(x => x.MuxRole); set => Set(x => x.MuxRole = value); }
        public uint MuxGroup { get => Get(x => x.MuxGroup); set => Set(x => x.MuxGroup = value); }

        /// <summary>
        /// The receiving node ids, as "1, 2".
        /// </summary>
        public string Receivers
        {
            // Null receiver ids show as an empty string. Setting "1, 2" stores [1, 2], while a
            // non-numeric entry such as "a" makes int.Parse throw FormatException.
            get => string.Join(", ", Get(x => x.ReceiverNodeIds) ?? Array.Empty<int>());
            set => Set(x => x.ReceiverNodeIds = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray());
        }

        /// <summary>
        /// The value table, one "3=Drive" a line.
        /// </summary>
        public string Values
        {
            // Shown sorted by key. Setting clears the table, then reads each line as a key before
            // the first '=' and a value after it, so "3=Drive=On" gives 3 → "Drive=On". A repeated
            // key keeps its last line.
            get => string.Join("\n", (Get(x => x.Values) ?? new()).OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"));
            set => Set(x =>
            {
                x.Values.Clear();
                foreach (var line in value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    x.Values[int.Parse(line.Split('=')[0])] = line.Substring(line.IndexOf('=') + 1);
            });
        }

        internal void AddSignal()
        {
            // Id and name come from the current count, e.g. two signals give Id 2 and "Signal2".
            // Scale 1 keeps the raw value unchanged.
            var signal = new MessageSignalDefinition() { Id = (uint)Signals.Count, Name = $"Signal{Signals.Count}", BitLength = 8, Scale = 1 };
            MessageDefinition.Signals.Add(signal);
            Signals.Add(signal);
            // Setting SelectedSignal refreshes every bound property, so the form switches to the
            // new signal.
            SelectedSignal = signal;
        }

        internal void RemoveSignal()
        {
            if (SelectedSignal == null) return;
            MessageDefinition.Signals.Remove(SelectedSignal);
            Signals.Remove(SelectedSignal);
            // Falls back to the first remaining signal, or to null, which makes HasSignal false.
            SelectedSignal = Signals.FirstOrDefault();
        }

        T Get<T>(Func<MessageSignalDefinition, T> get) => SelectedSignal == null ? default : get(SelectedSignal);

        /// <summary>
        /// CallerMemberName supplies the calling property's name, such as "StartBit", so only that
        /// binding is refreshed.
        /// </summary>
        void Set(Action<MessageSignalDefinition> set, [CallerMemberName] string name = "")
        {
            if (SelectedSignal == null) return;
            set(SelectedSignal);
            OnPropertyChanged(name);
        }
    }
}
