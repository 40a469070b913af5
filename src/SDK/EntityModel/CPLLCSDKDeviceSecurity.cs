/*
 * Presents a security-system device as a driver page and keeps that page in step with the device's
 * securitySystem capability. The constructor builds the sub-controls: an optional enable/disable
 * switch, a screen, a PIN code, an arming-mode dropdown and an information text list. The
 * establish methods register the sub-controls' attributes, properties, actions and events with the
 * owner, and update and enableDisableUI cast entries of the owner's Properties, so those entries
 * must exist before these run. When the user picks a mode, uiArmingChanged records it as a pending
 * request and sends it to the device. Later updates leave the dropdown showing the request until
 * the device reports a change or the arming timer gives up and shows the reported mode. The
 * request, the timer and the last mode list are shared between the timer callback and the update
 * paths under _syncExtend.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Metadata.Prototypes;
using Crestron.DeviceDrivers.SDK.EntityModel.Handlers;
using Crestron.DeviceDrivers.EntityModel.Lookup;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.EntityModel
{
	/// <summary>
	/// CPLLCSDKDeviceSecurity is a class that helps with the connection of an entity to 
	/// a DDE configuration.  It requires the owning driver to implement the ICPLLCOwner interface.  
	/// It details the use cases for Capability: securitySystem
	/// </summary>
	public partial class CPLLCSDKDeviceSecurity : ICPLLCDevicePage, ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
	{
		/// <summary>
		/// Event names removed and re-created in establishEvents, where their descriptions say the
		/// first fires when the alarm starts sounding and the second when it stops.
		/// </summary>
		public const string ceAlarm = "ceAlarmTriggered";
		public const string ceAlarmCleared = "ceAlarmCleared";
		/// <summary>
		/// Attribute key that exists only when _hasCode is true; RetrieveAttributes reads its
		/// trimmed value into _securityCode, which is passed to the device as the code.
		/// </summary>
		public const string ioCode = "securityCode";
		public const string cMode = "Arming Mode";
		/// <summary>
		/// Fixed mode labels: securityMode() maps device arming modes onto them, and
		/// securityMode(string) maps them back to operations; any other string is sent as a custom
		/// mode.
		/// </summary>
		public const string cDisarmed = "Disarmed";
		public const string cAway = "Armed Away";
		public const string cStay = "Armed Stay";

		/// <summary>
		/// Ordered preference list: securityMode(array) returns the first entry the device
		/// supports, and falls back to the first entry. If the device supports only ForceAway and
		/// AwayInstant, ForceAway is chosen because it comes earlier.
		/// </summary>
		private static readonly SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation[] armOpAway = new SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation[]{
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.Away,
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.ForceAway,
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.AwayInstant,
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.ForceAwayInstant,
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.ForceAwayBypass
		};
		/// <summary>
		/// Stay counterpart of armOpAway, used in the same first-supported order with Stay as the
		/// fallback.
		/// </summary>
		private static readonly SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation[] armOpStay = new SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation[]{
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.Stay,
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.ForceStay,
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.StayInstant,
			SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation.ForceStayInstant
		};

		#region Fields
		private Action<string> _onConsole;
		/// <summary>
		/// Set in setOutput and handed to every sub-control in Link, so sub-control failures reach
		/// the same handler.
		/// </summary>
		public Action<string, Exception> onException;
		/// <summary>
		/// Invoked between beginExtension and endExtension, so extra configuration items join the
		/// same batch as this page's own attributes.
		/// </summary>
		public Action addAttributes;
		private SOLNOTECSecuritySystemDevice _device;
		private ICPLLCOwner _owner;
		private CPLLCSDKDeviceSettings _settings;
		private CPLLCSDKExtensionUIScreen _screen;
		private CPLLCSDKExtensionUIEnableDisable _enableDisable;
		private CPLLCSDKExtensionUIPinCode _pinCode;
		private CPLLCSDKExtensionUIDropDown _arming;
		private CPLLCSDKExtensionUITextList _information;
		/// <summary>
		/// Null until establishEvents runs with settings.hasEvents true; every use is
		/// null-conditional.
		/// </summary>
		private SOLNOTECChangeEvent _event;

		/// <summary>
		/// Fixed at construction; decides whether the code attribute is added and whether
		/// _securityCode can ever be non-empty.
		/// </summary>
		private readonly bool _hasCode;
		private readonly object _syncExtend = new object();
		/// <summary>
		/// Mode list last pushed into the dropdown; compared with SequenceEqual, so a change of
		/// order also counts as a change.
		/// </summary>
		private List<string> _availableLast = new List<string>();
		/// <summary>
		/// Set only after establishProperties has filled the dropdown; updateUIAvailableList does
		/// nothing until then.
		/// </summary>
		private bool _ready;
		private bool _hasEvents;

		/// <summary>
		/// Mode the user asked for that the device has not confirmed yet; null means nothing is
		/// pending.
		/// </summary>
		private string _armingRequested;
		/// <summary>
		/// The security code read from attributes; an empty value means no code is sent.
		/// </summary>
		private string _securityCode;
		/// <summary>
		/// Mode the device reported when the request was made, used by armingTimerCompare to tell
		/// "not changed yet" from "changed".
		/// </summary>
		private string _armingStatus;
		/// <summary>
		/// UTC time of the request; armingTimerElapsed stops extending the wait 600 seconds after
		/// it.
		/// </summary>
		private DateTime _armingRequestTime;
		private SOLNOTECTimer _armingTimer;
		#endregion

		#region Constructors
		/// <summary>
		/// The enable/disable control exists only when settings.hasEnableDisable is true, and every
		/// later use guards it with a null check. The code flag decides whether a security code
		/// attribute is offered.
		/// </summary>
		public CPLLCSDKDeviceSecurity(ICPLLCOwner owner, SOLNOTECSecuritySystemDevice device, bool code = false)
		{
			try
			{
				_device = device;
				_owner = owner;
				_settings = owner.Settings;
				_hasCode = code;

				if (_settings.hasEnableDisable == true)
				{
					_enableDisable = new CPLLCSDKExtensionUIEnableDisable(_owner, "Enable", 0);
				}
				_screen = new CPLLCSDKExtensionUIScreen(_owner, _device, _settings, 10);
				_pinCode = new CPLLCSDKExtensionUIPinCode(_owner, _device, _settings, 20);
				// Choice events are on and saving is off, so a selection reaches uiArmingChanged
				// as an action rather than being stored as a setting.
				_arming = new CPLLCSDKExtensionUIDropDown(owner, cMode, 30, _settings)
				{
					SequenceName = "Modes",
					hasChoiceEvents = true,
					hasSave = false
				};
				_information = new CPLLCSDKExtensionUITextList(_owner, "txtInformation", 100, 20, false, false);
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device?.Name + SOLNOTECStatic.mKeY, ex);
				throw;
			}
		}
		#endregion

		#region Console & Exception
		/// <summary>
		/// The getter hands back the callback only while the owner is testing, or when there is no
		/// owner, so every logging line is silent otherwise; the setter always stores it.
		/// </summary>
		public Action<string> onConsole
		{
			get => (_owner?.isTesting ?? true) ? _onConsole : null;
			set => _onConsole = value;
		}
		#endregion

		#region Cleanup
		/// <summary>
		/// Sub-controls are disposed first. Clearing _armingRequested under the lock makes a timer
		/// callback that is already running return without touching the dropdown.
		/// </summary>
		public void Dispose()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device?.Name + SOLNOTECStatic.mYe);

			_enableDisable?.Dispose();
			_screen?.Dispose();
			_pinCode?.Dispose();
			_arming?.Dispose();
			_information?.Dispose();

			lock (_syncExtend)
			{
				_armingTimer?.Dispose();
				_armingTimer = null;
				_armingRequested = null;
			}
		}
		#endregion

		#region Initialize
		public void setOutput(Action<string> console, Action<string, Exception> exception)
		{
			onConsole = console;
			onException = exception;
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device?.Name + SOLNOTECStatic.mFo);
		}

		/// <summary>
		/// Wires logging, error and value callbacks into each sub-control, seeds the dropdown with
		/// the current mode (empty when the device is unavailable), then draws the initial page and
		/// runs a full update.
		/// </summary>
		public void Link()
		{
			try
			{
				onConsole?.Invoke($"{SOLNOTECStatic.mNr}{_device.Name}{SOLNOTECStatic.mTi} {_settings.isTesting}");

				/* UI Items */
				if (_enableDisable != null)
				{
					_enableDisable.onConsole = _onConsole;
					_enableDisable.onException += onException;
					_enableDisable.onValueChanged += uiEnableDisableChanged;
				}
				else
				{
					// With no switch the owner is forced to enabled and the enabled page is drawn,
					// because nothing else could ever turn it on.
					_owner.isEnabled = true;
					enableDisableUI(true); // ensure UI is visible at startup in case State was false, but there's no way to change it
				}
				_screen.onConsole = _onConsole;
				_screen.onException += onException;
				_information.onConsole = _onConsole;
				_information.onException = onException;
				_information.Link(_settings.isTesting);
				_pinCode.onConsole = _onConsole;
				_pinCode.onException += onException;
				_pinCode.Link(_settings.isTesting);
				_pinCode.onPinLocked += uiPinLocked;
				_pinCode.onPinUnLocked += uiPinUnLocked;
				_arming.onConsole = _onConsole;
				_arming.onException = onException;
				_arming.onValueChanged = uiArmingChanged;
				_arming.setValue(_device.isAvailable == true ? securityMode() : string.Empty);

				updateUIInitialize();
				updateUI();
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mZr, ex);
			}
		}

		/// <summary>
		/// The availability property becomes true only when the license is valid and the device is
		/// available. A missing property, or one that is not a boolean property, is left alone.
		/// </summary>
		public void licenseStateChanged(bool state)
		{
			onConsole?.Invoke(string.Format(SOLNOTECStatic.mWr, SOLNOTECStatic.mNr, _device.Name, state));

			if (_owner.Properties.TryGetValue(SOLNOTECStatic.ioDeviceAvailable, out ICPLLCProperty available) == false)
			{
				return;
			}

			if (available is SOLNOTECProperty<bool> availableBoolean)
			{
				availableBoolean.Value = state == true && _device.isAvailable == true;
			}
		}
		#endregion

		#region Attributes
		/// <summary>
		/// Opens one batched extension on the owner, lets each sub-control and any external items
		/// add their attributes, then closes it with func so they are applied together.
		/// </summary>
		public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			try
			{
				onConsole?.Invoke($"{SOLNOTECStatic.mSr}{_device.Name} {_owner.isTesting} {_hasCode}");

				/* Setup for multiple attributes */
				_owner.beginExtension(property: true, items: false);

				/* Attributes */
				_screen.establishAttributes();
				_pinCode.establishAttributes();
				_arming.establishAttributes();
				_enableDisable?.establishAttributes();

				/* Custom attributes */
				if (_hasCode == true)
				{
					_owner.Configuration.addString(ioCode, SOLNOTECStatic.iaCode, SOLNOTECStatic.incode);
				}

				/* External configuration items */
				addAttributes?.Invoke();

				/* Complete extension of attributes */
				_owner.endExtension(func);
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mEr, ex);
			}
		}

		/// <summary>
		/// The PIN code is read first so _settings.hasPin is current before enableDisableUI builds
		/// the page HTML, whose header depends on it.
		/// </summary>
		public void RetrieveAttributes()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mLt);

			_pinCode?.retrieveAttributes();
			_settings.hasPin = _pinCode?.hasPinCode ?? false;

			_screen?.retrieveAttributes();

			_enableDisable?.retrieveAttributes();
			enableDisableUI(_enableDisable?.State ?? true);

			/* Custom attributes */
			_securityCode = (_hasCode == true ? _owner.Configuration.getString(ioCode) ?? string.Empty : string.Empty).Trim();
			_arming.retrieveAttributes(_device.isAvailable == true ? securityMode() : string.Empty);

			/* Reset any events fired */
			_event?.Reset();

			/* Refresh UI and common properties */
			update();
		}
		#endregion

		#region Properties
		public void establishProperties()
		{
			try
			{
				onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mSr);

				/* UI Base */
				_owner.Base.establishPropertiesUI();

				/* Main Base */
				_owner.Base.establishPropertiesMain();

				// The availability property starts true; update and licenseStateChanged overwrite
				// it afterwards.
				_owner.Properties[SOLNOTECStatic.ioDeviceAvailable] = new SOLNOTECProperty<bool>(_owner, SOLNOTECStatic.ioDeviceAvailable)
				{
					Value = true
				};

				_enableDisable?.establishProperties();
				_pinCode?.establishProperties();

				// The list and _ready are set under one lock, so updateUIAvailableList never sees
				// ready without a populated dropdown.
				lock (_syncExtend)
				{
					_availableLast = securityAvailableList();
					_arming.setAvailable(_availableLast);
					_arming.establishProperties();
					_ready = true;
				}

				/* Custom properties */
				_information.establishProperties();
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mSr, ex);
			}
		}
		#endregion

		#region Actions
		public void establishActions()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mJg);

			_enableDisable?.establishActions();
			_pinCode?.establishActions();

			/* Custom actions */
			_arming.establishActions();
		}
		#endregion

		#region Events
		/// <summary>
		/// Existing alarm events are removed first, so repeated calls do not register duplicates.
		/// When settings.hasEvents is false the method returns with no alarm events and _event
		/// null.
		/// </summary>
		public void establishEvents()
		{
			try
			{
				onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mSr);

				_enableDisable?.establishEvents();
				_pinCode?.establishEvents();

				/* Custom events */
				SOLNOTECEvent.Remove(_owner, ceAlarm);
				SOLNOTECEvent.Remove(_owner, ceAlarmCleared);
				_event = null;
				if (_settings.hasEvents == false)
				{
					return;
				}
				lock (_syncExtend)
				{
					// Setting _hasEvents tells updateUIAvailableList to re-register the dropdown's
					// events whenever the mode list changes.
					_arming.establishEvents();
					_hasEvents = true;
				}

				_event = new SOLNOTECChangeEvent(_owner, ceAlarm, "Triggers when the alarm is sounding.", ceAlarmCleared, "Triggers when the alarm is no longer sounding.");
				_event.onConsole = _onConsole;
				_event.onException = onException;
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mSr, ex);
			}
		}
		#endregion

		#region Specific
		/// <summary>
		/// Builds the dropdown's mode list. With no capability the list is empty; with no supported
		/// operations it is the three standard modes. Otherwise each standard label appears only if
		/// a matching operation exists, then custom modes are added, skipping blanks and
		/// duplicates. Example: Disarm and ForceAway plus custom modes "Night", "Armed Away" and ""
		/// give Disarmed, Armed Away, Night.
		/// </summary>
		private List<string> securityAvailableList()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mEr);

			var ret = new List<string>();

			var sec = _device.Capabilities.securitySystem;
			if (sec is null)
			{
				return ret;
			}

			var modes = sec.hasSupportedArmingOperations == true
				? sec.supportedArmingOperations ?? new List<SOLNOTECSecuritySystemArmingOperation>()
				: new List<SOLNOTECSecuritySystemArmingOperation>();

			if (modes.Count == 0)
			{
				/* If no supported modes are provided, assume the standard modes are supported */
				ret.Add(cDisarmed);
				ret.Add(cAway);
				ret.Add(cStay);
			}
            else
            {
				if (modes.Contains(SOLNOTECSecuritySystemArmingOperation.Disarm))
				{
					ret.Add(cDisarmed);
				}
				if (modes.Any(a => a == SOLNOTECSecuritySystemArmingOperation.Away || a == SOLNOTECSecuritySystemArmingOperation.ForceAway || a == SOLNOTECSecuritySystemArmingOperation.AwayInstant || a == SOLNOTECSecuritySystemArmingOperation.ForceAwayInstant || a == SOLNOTECSecuritySystemArmingOperation.ForceAwayBypass))
				{
                    ret.Add(cAway);
                }
                if (modes.Any(a => a == SOLNOTECSecuritySystemArmingOperation.Stay || a == SOLNOTECSecuritySystemArmingOperation.ForceStay || a == SOLNOTECSecuritySystemArmingOperation.StayInstant || a == SOLNOTECSecuritySystemArmingOperation.ForceStayInstant))
                {
                    ret.Add(cStay);
                }
            }

			if (sec.hasSetCustomArmingMode == true && sec.customArmingOperations != null)
			{
				foreach (var op in sec.customArmingOperations)
				{
					if (!string.IsNullOrWhiteSpace(op) && !ret.Contains(op))
					{
						ret.Add(op);
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Reports the current mode as a dropdown label; ForceAway and ForceStay collapse into
		/// Armed Away and Armed Stay. Any other mode yields the custom mode name, or empty when
		/// there is none; no capability or no arming mode also yields empty.
		/// </summary>
		private string securityMode()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAa);
			var sec = _device.Capabilities.securitySystem;
			if (sec is null ||
				sec.hasArmingMode == false)
			{
				return string.Empty;
			}

			switch (sec.armingMode)
			{
				case SOLNOTECSecuritySystemArmingMode.Disarmed:
					return cDisarmed;
				case SOLNOTECSecuritySystemArmingMode.Away:
				case SOLNOTECSecuritySystemArmingMode.ForceAway:
					return cAway;
				case SOLNOTECSecuritySystemArmingMode.Stay:
				case SOLNOTECSecuritySystemArmingMode.ForceStay:
					return cStay;
				default:
					return sec.customArmingMode ?? string.Empty;
			}
		}
		/// <summary>
		/// Falls back to modes[0] when the device lists no supported operations or none of them
		/// match, so the caller always gets an operation to send.
		/// </summary>
		private SOLNOTECSecuritySystemArmingOperation securityMode(SOLNOTECSecuritySystemArmingOperation[] modes)
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAe + modes[0]);

			var mode = _device.Capabilities.securitySystem?.supportedArmingOperations;
			if (mode == null || mode.Count == 0)
			{
				return modes[0];
			}
			foreach (var m in modes)
			{
				if (mode.Contains(m))
				{
					return m;
				}
			}
			return modes[0];
		}
		/// <summary>
		/// Sends the chosen label to the device with the stored code, or null when no code is set.
		/// If the matching device callback is not set, the request is only logged. Exceptions from
		/// the callbacks are reported through onException rather than thrown.
		/// </summary>
		private void securityMode(string value)
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAi + value + SOLNOTECStatic.mAg + (string.IsNullOrEmpty(_securityCode) ? string.Empty : "****"));

			var sec = _device.Capabilities.securitySystem;
			var code = string.IsNullOrEmpty(_securityCode) == true ? null : _securityCode;

			if (sec is null)
			{
				return;
			}
			try
			{
				if (value == cDisarmed || value == cAway || value == cStay)
				{
					// Disarmed always maps to Disarm, while Away and Stay pick the best supported
					// variant from their preference lists.
					var op = value == cDisarmed ? SOLNOTECSecuritySystemArmingOperation.Disarm : securityMode(value == cAway ? armOpAway : armOpStay);
					if (sec.onSetArmingMode == null)
					{
						onConsole?.Invoke(SOLNOTECStatic.mNr + _device.Name + SOLNOTECStatic.mEe + op);
					}
					else
					{
						sec.onSetArmingMode(op, code);
					}
				}
				else
				{
					if (sec.onSetCustomArmingMode == null)
					{
						onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAi + value + SOLNOTECStatic.mAk);
					}
					else
					{
						sec.onSetCustomArmingMode(value, code);
					}
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAi + value, ex);
			}
		}

		/// <summary>
		/// The current mode is read before taking the lock. Any earlier timer is disposed, so only
		/// the latest request is being waited on.
		/// </summary>
		private void armingTimerStart(string mode)
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAo + mode);
			var actual = securityMode();
			lock (_syncExtend)
			{
				_armingTimer?.Dispose();
				_armingRequested = mode;
				_armingStatus = actual;
				_armingRequestTime = DateTime.UtcNow;

				_armingTimer = new SOLNOTECTimer(armingTimerElapsed, 15, false, false);
			}
		}
		/// <summary>
		/// Ends the wait for a pending request. If nothing is pending (confirmed by
		/// armingTimerCompare, or disposed), it returns. While the device reports an active exit
		/// delay and fewer than 600 seconds have passed since the request, it restarts the timer
		/// and keeps waiting. Otherwise it clears the request and, unless there is an error or no
		/// license, shows the reported mode in the dropdown when it is non-empty and differs from
		/// the request.
		/// </summary>
		private void armingTimerElapsed()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAq);

			try
			{
				string requested;
				var actual = _device.Capabilities.securitySystem;
				var extend = actual != null && actual.hasIsExitDelayActive == true && actual.isExitDelayActive == true;
				var reportedMode = _device.isAvailable == true ? securityMode() : string.Empty;

				lock (_syncExtend)
				{
					requested = _armingRequested;
					if (requested == null)
					{
						return;
					}

					if (extend == true && (DateTime.UtcNow - _armingRequestTime).TotalSeconds < 600)
					{
						_armingTimer?.Dispose();
						_armingTimer = new SOLNOTECTimer(armingTimerElapsed, 15, false, false);
						return;
					}

					_armingRequested = null;
					_armingTimer?.Dispose();
					_armingTimer = null;
				}

				onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAs + requested + SOLNOTECStatic.mAu + reportedMode);

				if (_owner.Base._hasError == true || _owner.isLicensed == false)
				{
					return;
				}

				if (reportedMode.Length > 0 && reportedMode != requested)
				{
					_arming.showValue(reportedMode);
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAq, ex);
			}
		}
		/// <summary>
		/// Returns false only when a request is pending and the device still reports the mode it
		/// had at request time, so update keeps showing the request. Example: Disarmed with Armed
		/// Away pending: a report of Disarmed returns false; Armed Away or Armed Stay clears the
		/// request and returns true.
		/// </summary>
		private bool armingTimerCompare(string value)
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAm + value);
			lock (_syncExtend)
			{
				if (_armingRequested == null)
				{
					return true;
				}

				if (_armingRequested != value && _armingStatus == value)
				{
					return false;
				}

				_armingRequested = null;
				_armingTimer?.Dispose();
				_armingTimer = null;

				return true;
			}
		}

		/// <summary>
		/// Recomputes the mode list and returns without change before the dropdown is ready or when
		/// the list is unchanged. Otherwise it updates the dropdown, re-registers its events if
		/// events are on, and raises a definition change outside the lock; the cast requires the
		/// owner's Entity to be a BaseDriverEntity.
		/// </summary>
		private void updateUIAvailableList()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAw);

			var available = securityAvailableList();
			lock (_syncExtend)
			{
				if (_ready == false ||
					available.SequenceEqual(_availableLast) == true)
				{
					return;
				}
				onConsole?.Invoke(string.Format(SOLNOTECStatic.mPr, SOLNOTECStatic.mNr, _device.Name, available.Count));
				_availableLast = available;
				_arming.updateAvailable(_availableLast);
				if (_hasEvents == true)
				{
					_arming.establishEvents();
				}
			}
			((BaseDriverEntity)_owner.Entity).RaiseDefinitionChangedEvent();
		}
		/// <summary>
		/// True when any of the general, burglar, fire, medical or tamper alarms is both supported
		/// and active.
		/// </summary>
		private bool alarmTriggered()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAx);

			var actual = _device.Capabilities.securitySystem;
			if (actual == null)
			{
				return false;
			}

			if ((actual.hasIsAlarmActive == true && actual.isAlarmActive == true)
				|| (actual.hasIsBurglarAlarmActive == true && actual.isBurglarAlarmActive == true)
				|| (actual.hasIsFireAlarmActive == true && actual.isFireAlarmActive == true)
				|| (actual.hasIsMedicalAlarmActive == true && actual.isMedicalAlarmActive == true)
				|| (actual.hasIsTamperAlarmActive == true && actual.isTamperAlarmActive == true))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Picks one status in priority order: unavailable, alarm, entry delay, exit delay, current
		/// mode, then a fallback text. An active alarm during an exit delay therefore reports the
		/// alarm.
		/// </summary>
		private string securityStatus()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mBa);

			var actual = _device.Capabilities.securitySystem;

			// Populate information messages
			if (_device.isAvailable == false)
			{
				return SOLNOTECStatic.mBt;
			}
			if (alarmTriggered() == true)
			{
				return SOLNOTECStatic.mAv;
			}
			if (actual != null && actual.hasIsEntryDelayActive == true && actual.isEntryDelayActive == true)
			{
				return SOLNOTECStatic.mBe;
			}
			if (actual != null && actual.hasIsExitDelayActive == true && actual.isExitDelayActive == true)
			{
				return SOLNOTECStatic.mAz;
			}
			var mode = _device.isAvailable ? securityMode() : "";
			return mode.Length > 0 ? mode : SOLNOTECStatic.mAd;
		}
		#endregion

		#region UI
		public void handleInitialization()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAc);

			/* On initialize Text, Icon, Subtext, Content*/
			update();
		}

		/// <summary>
		/// Swaps the page content and device message in one batch, then refreshes the header and
		/// icon for the same state.
		/// </summary>
		public void enableDisableUI(bool state)
		{
			onConsole?.Invoke(string.Format(SOLNOTECStatic.mBr, SOLNOTECStatic.mNr, _device.Name, state));

			var html = state == true ? uiHTML() : uiHTMLDisabled();
			var text = state == true ? string.Empty : SOLNOTECStatic.mFe;
			using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
			{
				((SOLNOTECProperty<string>)_owner.Properties[SOLNOTECStatic.ioUpdateContent]).Value = html;
				((SOLNOTECProperty<string>)_owner.Properties[SOLNOTECStatic.ioDeviceMessage]).Value = text;
			}
			update(state);
		}
		/// <summary>
		/// Builds the enabled page: the PIN code control, the mode button group and the information
		/// list. A null PIN code control adds nothing, because concatenating null yields an empty
		/// string.
		/// </summary>
		string uiHTML()
		{
			onConsole?.Invoke($"{SOLNOTECStatic.mPle}{_device.Name}{SOLNOTECStatic.mBf}{_settings.hasHome}{SOLNOTECStatic.naRoom}{_settings.hasRoom}{SOLNOTECStatic.mdS}{_settings.hasTileOnly}{SOLNOTECStatic.mdT}{_settings.hasPin}");
			return CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom, false, _settings.hasTileOnly, _settings.hasPin)
						  + CPLLCSDKUIX.uiPageBegin("pageSecurity", true)
						  + _pinCode?.createUI(15)
						  + CPLLCSDKUIX.uiControlGroupBegin("Modes", 12)
						  + CPLLCSDKUIX.uiButtonGroupBegin(15)
						  + _arming.createUI(18)
						  + CPLLCSDKUIX.uiButtonGroupEnd(15)
						  + CPLLCSDKUIX.uiControlGroupEnd(12)
						  + _information.createUI(12)
						  + CPLLCSDKUIX.uiPageEnd()
						  + CPLLCSDKUIX.uiFooter();
		}
		/// <summary>
		/// The disabled page keeps only the header and an empty page body.
		/// </summary>
		string uiHTMLDisabled()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mBg);
			return CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom)
						  + CPLLCSDKUIX.uiPageBegin("pageSecurity", true)
						  + CPLLCSDKUIX.uiPageEnd()
						  + CPLLCSDKUIX.uiFooter();
		}

		/// <summary>
		/// Icon choice: an unavailable device or Disarmed shows iconOpen, any active alarm shows
		/// iAlertError, and every other mode shows iconClose, including custom modes and an empty
		/// mode. Status text and header share one value.
		/// </summary>
		private void update(bool state)
		{
			var header = state == true ? securityStatus() : SOLNOTECStatic.mFe;
			var icon = _device.isAvailable != true
						? _settings.iconOpen
						: alarmTriggered()
							? SOLNOTECStatic.iAlertError
							: securityMode() == cDisarmed
								? _settings.iconOpen
								: _settings.iconClose;

			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAj + header + SOLNOTECStatic.mAk + icon);
			using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
			{
				((SOLNOTECProperty<string>)_owner.Properties[SOLNOTECStatic.ioWebViewIcon]).Value = icon;
				((SOLNOTECProperty<string>)_owner.Properties[SOLNOTECStatic.ioWebViewTitle]).Value = _settings.uiTitle;
				((SOLNOTECProperty<string>)_owner.Properties[SOLNOTECStatic.ioHeaderText]).Value = header;
				((SOLNOTECProperty<string>)_owner.Properties[SOLNOTECStatic.ioDeviceStatusText]).Value = header;
			}
		}

		/// <summary>
		/// Does nothing during an error, initialization or an unlicensed state. Otherwise it
		/// refreshes the mode list, availability, dropdown and information lines in one batch, then
		/// the header and icon, then the alarm events.
		/// </summary>
		public void update()
		{
			onConsole?.Invoke(string.Format(SOLNOTECStatic.mBq, SOLNOTECStatic.mNr, _device.Name, _device.isAvailable));

			if (_owner.Base._hasError == true || _owner.initializing == true ||
				_owner.isLicensed == false)
			{
				return;
			}

			try
			{
				updateUIAvailableList();

				/* Update device available indicator */
				var available = _device.isAvailable;
				using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
				{
					((SOLNOTECProperty<bool>)_owner.Properties[SOLNOTECStatic.ioDeviceAvailable]).Value = available;

					var mode = securityMode();
					// armingTimerCompare is called only for an available device with a known mode,
					// and may clear the pending request as a side effect; when it returns false
					// the user's pending choice stays visible.
					if (available == true && mode.Length > 0 && armingTimerCompare(mode))
					{
						_arming.setValue(mode);
					}
					_arming.updateUI(true, available);

					_information.setLines(securityInformation());
				}

				/* Update the state */
				update(_enableDisable?.State ?? true);

				updateUIEvents();
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mBb, ex);
			}
		}

		/// <summary>
		/// The status line always comes first and the manufacturer and model line last. Detail
		/// lines appear only for an available device with a capability, and the trimmed
		/// manufacturer line is dropped when both parts are empty.
		/// </summary>
		private List<string> securityInformation()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAy);

			var lines = new List<string>();
			var actual = _device.Capabilities.securitySystem;

			/* Start with the current status */
			lines.Add(SOLNOTECStatic.mBd + securityStatus());

			/* If device is online, add the informational captions */
			if (actual != null && _device.isAvailable == true)
			{
				if (actual.hasIsReady == true) { lines.Add(actual.isReady == true ? SOLNOTECStatic.mFf : SOLNOTECStatic.mBi); }
				if (actual.hasIsBurglarAlarmActive == true && actual.isBurglarAlarmActive == true) { lines.Add(SOLNOTECStatic.mFa); }
				if (actual.hasIsFireAlarmActive == true && actual.isFireAlarmActive == true) { lines.Add(SOLNOTECStatic.mFb); }
				if (actual.hasIsMedicalAlarmActive == true && actual.isMedicalAlarmActive == true) { lines.Add(SOLNOTECStatic.mFc); }
				if (actual.hasIsTamperAlarmActive == true && actual.isTamperAlarmActive == true) { lines.Add(SOLNOTECStatic.mFg); }
				if (actual.hasIsPowerFailure == true && actual.isPowerFailure == true) { lines.Add(SOLNOTECStatic.mFh); }
				if (actual.hasIsTelcoFailure == true && actual.isTelcoFailure == true) { lines.Add(SOLNOTECStatic.mFi); }

				/* Add any custom information based on provided segments positions */
				lines.AddRange(securityInformationCustom());
			}

			/* Always show manufacturer and model at end */
			var info = (_device.Manufacturer + SOLNOTECStatic.naSpace + _device.Model).Trim();
			if (info.Length > 0) { lines.Add(info); }
			return lines;
		}
		private IEnumerable<string> securityInformationCustom()
		{
			/* Provide an interface to provide custom information */
			yield break;
		}

		/// <summary>
		/// Skipped while the page is disabled or the device is unavailable, so offline state never
		/// raises or clears alarm events; nothing happens when events are off.
		/// </summary>
		private void updateUIEvents()
		{
			onConsole?.Invoke(string.Format(SOLNOTECStatic.mBh, SOLNOTECStatic.mNr, _device.Name, _device.isAvailable));

			if ((_enableDisable?.State ?? true) == false || _device.isAvailable != true)
			{
				return;
			}

			_event?.Update(alarmTriggered());
		}
		/// <summary>
		/// Marks the owner initialized, so updateUI runs this only once.
		/// </summary>
		public void updateUIInitialize()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAf + _settings.uiTitle);

			using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
			{
				((SOLNOTECProperty<string>)_owner.Properties[SOLNOTECStatic.ioWebViewTitle]).Value = _settings.uiTitle;
				_enableDisable?.initializeUI();
				_pinCode?.initializeUI();
				_arming.initializeUI(cMode);
				_information.initializeUI();
			}
			update(_enableDisable?.State ?? true);
			_owner.isInitialized = true;
		}
		/// <summary>
		/// Same guards as update; runs initialization the first time, refreshes the PIN control,
		/// then runs the full update.
		/// </summary>
		public void updateUI()
		{
			try
			{
				onConsole?.Invoke($"{SOLNOTECStatic.mPle}{_device.Name}{SOLNOTECStatic.mAq}{_owner.Base._hasError}{SOLNOTECStatic.mPe}{_owner.isLicensed}{SOLNOTECStatic.mFp}{_owner.isEnabled}");
				if (_owner.Base._hasError == true || _owner.initializing == true ||
					_owner.isLicensed == false)
				{
					return;
				}
				if (_owner.isInitialized == false)
				{
					updateUIInitialize();
				}

				using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate())
				{
					_pinCode?.updateUI(true, true);
				}

				update();
			}
			catch (Exception ex)
			{
				onException?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mAq, ex);
			}
		}
		#endregion

		#region Callbacks
		private void uiEnableDisableChanged(bool state)
		{
			onConsole?.Invoke(string.Format(SOLNOTECStatic.mBr, SOLNOTECStatic.mNr, _device.Name, state));
			enableDisableUI(state);
		}
		/// <summary>
		/// Both lock callbacks copy the PIN state into settings so the next page build passes the
		/// current hasPin to the header.
		/// </summary>
		private void uiPinLocked()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mBc);
			_settings.hasPin = _pinCode.hasPinCode;
		}
		private void uiPinUnLocked()
		{
			onConsole?.Invoke(SOLNOTECStatic.mPle + _device.Name + SOLNOTECStatic.mBd);
			_settings.hasPin = _pinCode.hasPinCode;
		}

		/// <summary>
		/// Any choice extends the PIN code timer. When settings.isDevice is false nothing is sent
		/// and no request is recorded. The pending request is recorded before sending, so an update
		/// the device raises while handling the command already sees it in armingTimerCompare.
		/// </summary>
		private void uiArmingChanged(string mode)
		{
			onConsole?.Invoke($"{SOLNOTECStatic.mNr}{_device.Name}{SOLNOTECStatic.mAo}{mode}{SOLNOTECStatic.mAl}{_settings.isDevice}");
			_pinCode?.timerExtend();
			if (_settings.isDevice == false)
			{
				return;
			}
			armingTimerStart(mode);
			securityMode(mode);
		}
		#endregion
	}
}
