/*
 * The host's editor, wrapping the shared MidiProcessorUI form. The constructor links the form to
 * the plugin and puts it in mode true. It then reads a license file, and only a license that
 * checks out for this product and version switches the mode to false. Every other outcome shows a
 * modal Welcome dialog. The scene methods step through the form's preset combo and list, skip
 * disabled presets, and load each chosen preset's bytes through ReadSettings. Nearly all other
 * members forward to a control or value on the form, so processing and persistence code reach UI
 * state through this one object.
 */
using System;
using System.Windows.Forms;
using Jacobi.Vst.Core;
using Jacobi.Vst.Core.Plugin;
using Jacobi.Vst.Framework;
using Jacobi.Vst.Framework.Common;
using NAudio.Midi;
using Lanvero.Controls;
using System.Collections.Generic;
using System.Drawing;
using System.IO;


using LanveroLicenseSystem;


namespace MidiProcessor
{
    internal class PluginEditor : IVstPluginEditor
    {
        private Plugin _plugin;
        /// <summary>
        /// Instance is the form itself. SafeInstance is used for SetMode in the constructor and for
        /// SetLoad, ReadSettings and WriteSettings.
        /// </summary>
        private WinFormsControlWrapper<MidiProcessorUI> _uiWrapper;
        

        public PluginEditor(Plugin plugin, MidiProcessorUI mf)
        {
            _plugin = plugin;
            _uiWrapper = new WinFormsControlWrapper<MidiProcessorUI>();
            _uiWrapper.Instance = mf;

            // The back-reference is set before anything else touches the form.
            mf._plugin = plugin;

            // The form starts in mode true. Only the matching-license branch below switches it to
            // false.
            _uiWrapper.SafeInstance.SetMode(true);

            // If the x86 Common Files folder does not exist, the license is looked for under plain
            // Program Files. Otherwise the x86 folder is used.
            String path = "";
            if(!Directory.Exists("C:\\Program Files (x86)\\Common Files"))
                path = @"C:\Program Files\Common Files\Lanvero\MidiProcessor.lic";
            else
                path = @"C:\Program Files (x86)\Common Files\Lanvero\MidiProcessor.lic";
            // With no license file, a modal Welcome dialog with the form is shown. The constructor
            // blocks until it closes, and the mode stays true.
            if (!File.Exists(path))
            {
                Welcome f = new Welcome(mf);
                f.ShowDialog();
            }
            else
            {
                StreamReader file = new StreamReader(path);
                String licStr = file.ReadToEnd();
                file.Close();

                String product = String.Empty;
                String version = String.Empty;
                String userName = String.Empty;
                String userInfo = "";

                // CheckLicense fills product, version, user name and info by ref. A false result
                // leads to the same Welcome dialog as a missing file.
                if (!LanveroLicenseSystemLibraryClient.CheckLicense(licStr, ref product, ref version, ref userName, ref userInfo, "WIN32"))
                {
                    Welcome f = new Welcome(mf);
                    f.ShowDialog();
                }
                else
                {
                    // The product must equal the plugin's product name or the literal alternative.
                    // The version must match only in its first character and in length, compared
                    // against the version number as a string. For plugin version 1002, a license
                    // "1999" passes, but "2002" or "100" fails.
                    if ((product == plugin.ProductInfo.Product || product == "MIDI Processor") &&
                        (version[0] == plugin.ProductInfo.Version.ToString()[0] && version.Length == plugin.ProductInfo.Version.ToString().Length))
                    {
                        _uiWrapper.SafeInstance.SetMode(false);
                    }
                    else
                    {
                        // This Welcome dialog is built without the form, unlike the two other
                        // branches.
                        Welcome f = new Welcome();
                        f.ShowDialog();
                    }
                }
            }

            // Set whatever the license outcome. Close clears it again.
            _uiWrapper.Instance.TurnOnCPULoad = true;
        }

        /// <summary>
        /// With no selection, the search starts at the last preset and walks down to the nearest
        /// enabled one, then selects and loads it. The loop stops at index 0 even when that preset
        /// is disabled, so the Enabled check after it decides. With 5 presets, selection 3, and
        /// presets 2 and 1 disabled, i walks 2, 1, 0, and preset 0 loads only if it is enabled.
        /// PresetsList must have at least as many entries as the combo.
        /// </summary>
        public void LoadPrevScene()
        {
            if (_uiWrapper.Instance.PresetsCombo.Items.Count == 0) return;
            int i;
            if (_uiWrapper.Instance.PresetsCombo.SelectedIndex == -1)
            {
                i = _uiWrapper.Instance.PresetsCombo.Items.Count-1;

                while (!_uiWrapper.Instance.PresetsList[i].Enabled && i > 0) i--;
                if (_uiWrapper.Instance.PresetsList[i].Enabled)
                {
                    _uiWrapper.Instance.PresetsCombo.SelectedIndex = i;
                    // In the no-selection branch the index is set before loading. In the stepping
                    // branch below, it is set after loading.
                    _uiWrapper.Instance.ReadSettings(new BinaryReader(new MemoryStream(_uiWrapper.Instance.PresetsList[i].Data)), true);
                }
                return;
            }
            // The first entry has nothing before it.
            if (_uiWrapper.Instance.PresetsCombo.SelectedIndex == 0) return;
            
            i = _uiWrapper.Instance.PresetsCombo.SelectedIndex-1;

          


            while (!_uiWrapper.Instance.PresetsList[i].Enabled && i>0)  i--;

            if (_uiWrapper.Instance.PresetsList[i].Enabled)
            {
                _uiWrapper.Instance.ReadSettings(new BinaryReader(new MemoryStream(_uiWrapper.Instance.PresetsList[i].Data)), true);
                _uiWrapper.Instance.PresetsCombo.SelectedIndex = i;
            }
        }

        /// <summary>
        /// Mirrors LoadPrevScene upward. With 4 presets, no selection, preset 0 disabled and preset
        /// 1 enabled, preset 1 is selected and loaded.
        /// </summary>
        public void LoadNextScene()
        {
            if (_uiWrapper.Instance.PresetsCombo.Items.Count == 0) return;
            
            int i;
            if (_uiWrapper.Instance.PresetsCombo.SelectedIndex == -1)
            {
                i = 0;
                while (!_uiWrapper.Instance.PresetsList[i].Enabled && i < _uiWrapper.Instance.PresetsCombo.Items.Count-1)  i++;
                if (_uiWrapper.Instance.PresetsList[i].Enabled)
                {
                    _uiWrapper.Instance.PresetsCombo.SelectedIndex = i;
                    _uiWrapper.Instance.ReadSettings(new BinaryReader(new MemoryStream(_uiWrapper.Instance.PresetsList[i].Data)), true);
                    // If no preset is enabled, the code falls through with SelectedIndex still -1.
                    // It then restarts at index 0 and again finds nothing to load.
                    return;
                }
            }

            // The last entry has nothing after it.
            if (_uiWrapper.Instance.PresetsCombo.SelectedIndex == _uiWrapper.Instance.PresetsCombo.Items.Count-1) return;
           
          
            i = _uiWrapper.Instance.PresetsCombo.SelectedIndex + 1;

            while (!_uiWrapper.Instance.PresetsList[i].Enabled && i < _uiWrapper.Instance.PresetsCombo.Items.Count - 1) i++;

            if (_uiWrapper.Instance.PresetsList[i].Enabled)
            {
                _uiWrapper.Instance.ReadSettings(new BinaryReader(new MemoryStream(_uiWrapper.Instance.PresetsList[i].Data)), true);
                _uiWrapper.Instance.PresetsCombo.SelectedIndex = i;
            }
        }

        /// <summary>
        /// Out-of-range numbers are ignored. Unlike the stepping methods, this does not check
        /// Enabled, so a disabled preset can be loaded by number.
        /// </summary>
        public void LoadSceneNo(int n)
        {
            if (n < 0 || n >= _uiWrapper.Instance.PresetsCombo.Items.Count) return;
            _uiWrapper.Instance.PresetsCombo.SelectedIndex = n;
            _uiWrapper.Instance.ReadSettings(new BinaryReader(new MemoryStream(_uiWrapper.Instance.PresetsList[_uiWrapper.Instance.PresetsCombo.SelectedIndex].Data)), true);

        }
        public void UpdateMidiOutChannelList()
        {
            _uiWrapper.Instance.UpdateMidiOutChannelList();
        }

        /// <summary>
        /// The three device and channel getters return null when the form is absent. Plugin.Dispose
        /// checks for that null.
        /// </summary>
        public List<MidiIn> GetMidiInDevice()
        {
            if (_uiWrapper.Instance != null)
                return _uiWrapper.Instance.MidiInDevice;
            return null;
        }
        public List<MidiOut> GetMidiOutDevice()
        {
            if (_uiWrapper.Instance != null)
                return _uiWrapper.Instance.MidiOutDevice;
            return null;
        }

        public CheckedListBox GetMidiChannels()
        {
            if (_uiWrapper.Instance != null)
                return _uiWrapper.Instance.chListBox;
            return null;
        }

        /// <summary>
        /// Unlike those getters, this and the forwarders below dereference Instance directly.
        /// </summary>
        public bool Mode { get { return _uiWrapper.Instance.Mode; } }

        public void FillList(bool keepSelection)
        {
            _uiWrapper.Instance.FillList(keepSelection);
        }

        public void SendAll()
        {
            _uiWrapper.Instance.SendAll();
        }

        public void SendEnabled(bool Automatic)
        {
            _uiWrapper.Instance.SendEnabled(Automatic);
        }

        public ComboBox GroupsList { get { return _uiWrapper.Instance.GroupsList; } }
        public List<GroupItem> Groups { get { return _uiWrapper.Instance.groups; } }

        public CustomComboBox MidiInList { get { return _uiWrapper.Instance.MidiInList; } }
        public CustomComboBox MidiOutList { get { return _uiWrapper.Instance.MidiOutList; } }
        public CustomComboBox MidiOutChannelsList { get { return _uiWrapper.Instance.MidiOutChannelsList; } }
        public CheckBox ClearQueues { get { return _uiWrapper.Instance.ClearQueues; } }
        public CheckBox MidiSync { get { return _uiWrapper.Instance.MidiSync; } }
        public CheckBox SceneCycle { get { return _uiWrapper.Instance.SceneCycle; } }
        public RadioButton Channeliser { get { return _uiWrapper.Instance.Channeliser; } }
        public CheckBox MidiLearnOnIntMsgs { get { return _uiWrapper.Instance.SceneCycle; } }
        public CheckBox SendMessages { get { return _uiWrapper.Instance.SendMessages; } }

        public bool fromHost { get { return _uiWrapper.Instance.fromHost; } }
        public bool toHost { get { return _uiWrapper.Instance.toHost; } }

        public bool AudioThru { get { return _uiWrapper.Instance.AudioThru; } set { _uiWrapper.Instance.AudioThru = value; } }

        /// <summary>
        /// Each remote action (previous/next scene, scene number, previous/next message, message
        /// number, clear events, send all, send enabled) has a controller, a channel and a status
        /// value. All of them are held on the form, and this editor keeps no copy.
        /// </summary>
        public int PrevSceneController
        { get { return _uiWrapper.Instance.PrevSceneController; }  set { _uiWrapper.Instance.PrevSceneController = value; }  }
        public int NextSceneController
        { get { return _uiWrapper.Instance.NextSceneController; }  set { _uiWrapper.Instance.NextSceneController = value; }  }
        public int SceneNoController
        { get { return _uiWrapper.Instance.SceneNoController; }  set { _uiWrapper.Instance.SceneNoController = value; }  }
        public int PrevController
        { get { return _uiWrapper.Instance.PrevController; }  set{ _uiWrapper.Instance.PrevController = value; } }
        public int NextController
        { get { return _uiWrapper.Instance.NextController; }  set { _uiWrapper.Instance.NextController = value; } }
        public int MessageNoController
        {  get { return _uiWrapper.Instance.MessageNoController;  }  set { _uiWrapper.Instance.MessageNoController = value; }   }

        public int PrevSceneChannel
        { get { return _uiWrapper.Instance.PrevSceneChannel; } set { _uiWrapper.Instance.PrevSceneChannel = value; } }
        public int NextSceneChannel
        { get { return _uiWrapper.Instance.NextSceneChannel; } set { _uiWrapper.Instance.NextSceneChannel = value; } }
        public int SceneNoChannel
        { get { return _uiWrapper.Instance.SceneNoChannel; } set { _uiWrapper.Instance.SceneNoChannel = value; } }
        public int PrevChannel
        { get { return _uiWrapper.Instance.PrevChannel; } set { _uiWrapper.Instance.PrevChannel = value; } }
        public int NextChannel
        { get { return _uiWrapper.Instance.NextChannel; } set { _uiWrapper.Instance.NextChannel = value; } }
        public int MessageNoChannel
        { get { return _uiWrapper.Instance.MessageNoChannel; } set { _uiWrapper.Instance.MessageNoChannel = value; } }

        public int ClearEventsController
        { get { return _uiWrapper.Instance.ClearEventsController; } set { _uiWrapper.Instance.ClearEventsController = value; } }

        public int ClearEventsChannel
        { get { return _uiWrapper.Instance.ClearEventsChannel; } set { _uiWrapper.Instance.ClearEventsChannel = value; } }
        public int SendAllController
        { get {return _uiWrapper.Instance.SendAllController; } set { _uiWrapper.Instance.SendAllController = value; } }
        public int SendAllChannel
        { get {return _uiWrapper.Instance.SendAllChannel; } set { _uiWrapper.Instance.SendAllChannel = value; } }

        public int PrevSceneStatus
        { get { return _uiWrapper.Instance.PrevSceneStatus; }  set { _uiWrapper.Instance.PrevSceneStatus = value; }   }
        public int NextSceneStatus
        { get { return _uiWrapper.Instance.NextSceneStatus; } set { _uiWrapper.Instance.NextSceneStatus = value; } }
        public int SceneNoStatus
        { get { return _uiWrapper.Instance.SceneNoStatus;  }  set { _uiWrapper.Instance.SceneNoStatus = value; } }
        public int PrevStatus
        { get { return _uiWrapper.Instance.PrevStatus; } set { _uiWrapper.Instance.PrevStatus = value; } }
        public int NextStatus
        { get { return _uiWrapper.Instance.NextStatus; } set { _uiWrapper.Instance.NextStatus = value; } }
        public int MessageNoStatus
        { get { return _uiWrapper.Instance.MessageNoStatus;  }  set { _uiWrapper.Instance.MessageNoStatus = value; } }
        public int ClearEventsStatus
        { get { return _uiWrapper.Instance.ClearEventsStatus;  }  set { _uiWrapper.Instance.ClearEventsStatus = value;   }     }
        public int SendAllStatus
        { get { return _uiWrapper.Instance.SendAllStatus;  }  set { _uiWrapper.Instance.SendAllStatus = value;   }   }

        public int SendEnabledStatus
        { get { return _uiWrapper.Instance.SendEnabledStatus; } set { _uiWrapper.Instance.SendEnabledStatus = value; } }
        public int SendEnabledController
        { get { return _uiWrapper.Instance.SendEnabledController; } set { _uiWrapper.Instance.SendEnabledController = value; } }
        public int SendEnabledChannel
        { get { return _uiWrapper.Instance.SendEnabledChannel; } set { _uiWrapper.Instance.SendEnabledChannel = value; } }
        public bool SendEnabledOnly
        { get { return _uiWrapper.Instance.SendEnabledOnly; } set { _uiWrapper.Instance.SendEnabledOnly = value; } }
        public bool Filter
        { get { return _uiWrapper.Instance.Filter; } set { _uiWrapper.Instance.Filter = value; } }
        public bool ManualSendOnTheEnd
        { get { return _uiWrapper.Instance.ManualSendOnTheEnd; } set { _uiWrapper.Instance.ManualSendOnTheEnd = value; } }

        public CheckedListBox ChListBox{get { return _uiWrapper.Instance.chListBox; }}
        
       
        public ComboBox LinksList{ get { return _uiWrapper.Instance.LinksList; }   }
        public int linkedCounter { get { return _uiWrapper.Instance.linkedCounter; } set { _uiWrapper.Instance.linkedCounter = value; } }

        public ListView listView { get { return _uiWrapper.Instance.listView; } }

        public void SetVUMeter(int num, int value)
        {
            _uiWrapper.Instance.SetVUMeter(num, value);
        }

        public void SetLabel(float f)
        {
            _uiWrapper.Instance.SetLabel(f);
        }


        public void SetMode(bool m)
        {
            _uiWrapper.Instance.SetMode(m);
        }

        public Triggers TriggersList { get { return _uiWrapper.Instance.TriggersList; } }
        public TriggersState TStates { get { return _uiWrapper.Instance.TStates; } }
        public WatchVar WVar { get { return _uiWrapper.Instance.WVar; } }
        public Rectangle Bounds { get { return _uiWrapper.Bounds; } }

        /// <summary>
        /// Only clears the CPU-load flag set in the constructor. The wrapper is not asked to close.
        /// </summary>
        public void Close()
        {
            _uiWrapper.Instance.TurnOnCPULoad = false;
        }

        public void KeyDown(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers)
        {

        }

        public void KeyUp(byte ascii, VstVirtualKey virtualKey, VstModifierKeys modifers)
        {

        }


        /// <summary>
        /// Stored here only; nothing in this class reads it.
        /// </summary>
        public VstKnobMode KnobMode { get; set; }

        /// <summary>
        /// Hands the plugin's message list to the form before the wrapper opens inside the host's
        /// window hWnd.
        /// </summary>
        public void Open(IntPtr hWnd)
        {
            _uiWrapper.Instance.mList = _plugin.mList;
            _uiWrapper.Open(hWnd);
        }

        /// <summary>
        /// No idle-time work is done here.
        /// </summary>
        public void ProcessIdle()
        {

        }

       
        public void OrderLinks()
        {
            _uiWrapper.Instance.OrderLinks();
        }

        internal void OrderGroups()
        {
            _uiWrapper.Instance.OrderGroups();
        }

        public void ClearCombosTexts()
        {
            _uiWrapper.Instance.ClearCombosTexts();
        }

        public void SendMessage(int no)
        {
            _uiWrapper.Instance.SendMessage(no);
        }

        public int CurrentMessage
        { get { return _uiWrapper.Instance.CurrentMessage; } set { _uiWrapper.Instance.CurrentMessage = value; } }

        public void ClearQueuesMethod()
        {
            _uiWrapper.Instance.ClearQueuesMethod();
        }

        public void SendMessage(MessageItem mi)
        {
            _uiWrapper.Instance.SendMessage(mi);
        }

        public void SendMessage(MessageItem mi, VstMidiEvent me)
        {
            _uiWrapper.Instance.SendMessage(mi, me);
        }

        public List<Var> variables()
        {
            return _uiWrapper.Instance.variables;
        }

        /// <summary>
        /// These three go through SafeInstance rather than Instance.
        /// </summary>
        public void SetLoad(double load)
        {
            _uiWrapper.SafeInstance.SetLoad(load);
        }

        public void ReadSettings(BinaryReader reader)
        {
            // Passes true, the same flag the preset loads use.
            _uiWrapper.SafeInstance.ReadSettings(reader, true);
        }

        public void WriteSettings(BinaryWriter writer)
        {
            _uiWrapper.SafeInstance.WriteSettings(writer);
        }

        public Boolean SetTempoManually { get { return _uiWrapper.Instance.SetTempoManually; } set { _uiWrapper.Instance.SetTempoManually = value; } }
        public int ManualTempo {get {return _uiWrapper.Instance.ManualTempo;}set { _uiWrapper.Instance.ManualTempo = value; }  }
        /// <summary>
        /// SetTempo is called only when the value changes, so repeated host reports of 120.0 do not
        /// re-apply it. The comparison is exact, so 120.0 followed by 120.0000001 still calls
        /// SetTempo.
        /// </summary>
        public void setBPM(double bpm) { if(bpm!=_uiWrapper.Instance.bpm) _uiWrapper.Instance.SetTempo(bpm); }
        public double getBPM() { return _uiWrapper.Instance.bpm; }

        /// <summary>
        /// Same as SendEnabled(true).
        /// </summary>
        public void SendEnabled()
        {
            _uiWrapper.Instance.SendEnabled(true);
        }

        public List<MessageItem> mList
        { get { return _uiWrapper.Instance.mList; } }
        
        /// <summary>
        /// Plugin.Dispose uses this timer to stop it.
        /// </summary>
        public Sanford.Multimedia.Midi.MidiInternalClock getTimer()
        {
            return _uiWrapper.Instance.getTimer();
        }
    }
}
