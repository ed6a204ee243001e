using System.Collections.Generic;
using Jacobi.Vst.Core;

namespace MidiProcessor
{
    /// <summary>
    /// The message kinds, in the order of MessageItem.Type and of the Type chooser's buttons.
    /// </summary>
    internal enum MessageTypes
    {
        Note, BankProgramChange, Wait, ContController, SysEx, AnyMM, Transform, CancelTransform,
        StopContController, SendGroup, Variable
    }

    /// <summary>
    /// Which dialog an incoming message is learned for; None passes messages on.
    /// </summary>
    internal enum LearnModes
    {
        None = 0, Controller, BankProgramChange, Wait, ContController, SysEx, AnyMM, Transform, Presets
    }

    /// <summary>
    /// One message of the list. Channel is the whole status byte; Trans1.Channel[0] is the
    /// destination (0 or 5 out, anything else back into processing) except for transformations
    /// (the channels to match) and variable messages (the variable indexes).
    /// </summary>
    internal class MessageItem
    {
        public enum EType { Transposer = 6, SetVariable = 10 }

        public int Type;
        public string Name = "";
        public string Description = "";
        public bool Enabled = true;
        public byte Channel, Param1, Param2, Program;
        public bool BankChangeState, ProgramChangeState;
        public int WaitTime;
        public double Memory;
        public int Counter, OldMem;
        public bool TwoWay, Cyclic, WithWaitAfter, WithWaitAfterWholeCycle;
        public int WaitAfter, WaitAfterCounter;
        public TriggerItem Trans1 = new TriggerItem();
        public TriggerItem Trans2 = new TriggerItem();
        public List<int> GroupNum = new List<int>();
        public List<GroupItem> Groups = new List<GroupItem>();
        public MessageItem Linked, Base;
        public VstEvent Event;
        public List<MessageItem> MessagesToStop = new List<MessageItem>();
        public bool SysExWithBP;
        public byte[] SysExData;
        public Dictionary<string, int> Variables = new Dictionary<string, int>();
        public int LinkNum;

        public MessageItem()
        {
            Trans1.Channel.Add(0);
            Trans2.Channel.Add(0);
            Trans2.Status.Add(0x90);
        }

        /// <summary>
        /// A copy for the queue, with its own Trans1 so that running it leaves the list message alone.
        /// </summary>
        public MessageItem Copy()
        {
            MessageItem copy = (MessageItem)MemberwiseClone();
            copy.Trans1 = Trans1.Copy();
            return copy;
        }
    }

    internal class MessageList : List<MessageItem>
    {
    }

    /// <summary>
    /// A variable; Type 0 clamps at the bounds, 1 wraps, 2 goes back and forth (Up is its direction).
    /// </summary>
    internal class Var
    {
        public string Name = "";
        public string Description = "";
        public int LBound, UBound, Type, Value;
        public bool Up = true;
    }

    /// <summary>
    /// A rule on an incoming message: its channel (0..15) in Channel, its status (0x80..0xE0) in
    /// Status, data 1 and data 2 by ControllerType and ValueType (0 any, 1 equal to V1, 2 from V1 to
    /// V2). As a transformation's Trans2 it is what the message becomes (types 0 keep, 1 set to V1,
    /// 2 scale into V1..V2).
    /// </summary>
    internal class TriggerItem
    {
        public string Name = "";
        public string Description = "";
        public List<int> Channel = new List<int>();
        public List<int> Status = new List<int>();
        public int ControllerType, ControllerV1, ControllerV2;
        public int ValueType, ValueV1, ValueV2;
        public bool Filter;
        public List<MessageItem> mitem = new List<MessageItem>();

        public TriggerItem Copy()
        {
            return (TriggerItem)MemberwiseClone();
        }
    }

    internal class Triggers : List<TriggerItem>
    {
    }

    internal class GroupItem
    {
        public string Name = "";
        public string Description = "";
        public Triggers TriggersList = new Triggers();
    }

    /// <summary>
    /// The engine keeps no state per trigger, so this holds nothing.
    /// </summary>
    internal class TriggersState
    {
    }

    /// <summary>
    /// A scene: its settings as WriteSettings writes them.
    /// </summary>
    internal class PresetItem
    {
        public string Name = "";
        public byte[] Data;
        public bool Enabled = true;
    }
}
