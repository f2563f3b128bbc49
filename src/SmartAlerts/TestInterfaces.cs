/*
 * Holds shared agents for add-on state and parameter loading, and defines the alert data and
 * helpers. TriggerInfo is an immutable alert record with equality, hashing and ordering over all
 * five fields. getDateTimeFormat picks a display pattern by language code. DefaultHelper flattens
 * a device tree and keeps only devices whose capabilities include "smart", using SmartDriveFilter
 * and LowerInvariantFunc as the F# function objects that the sequence calls need.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Addon.Common;
using FSharpx.Control;
using IReaverAdapter.V5;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace SmartAlerts
{
	internal static class AgentHolder
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static readonly FSharpMailboxProcessor<UtilitiesV5.LoadParameterMsgsV5> ParameterStateMailbox;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static readonly AutoCancelAgent<NotificationBase.AddonStateMsgs> AddonStateAgent;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static int MessageCount;

		/// <summary>
		/// Runs once, before the first use of any AgentHolder field, so every caller shares the
		/// same mailbox reference and the same started agent.
		/// </summary>
		static AgentHolder()
		{
			ParameterStateMailbox = UtilitiesV5.ParameterStateV5;
			// The agent is started here, so its loop is running before any code can post a message
			// through AddonStateAgent.
			AddonStateAgent = AutoCancelAgent<NotificationBase.AddonStateMsgs>.Start(new NotificationBase.AddonStateLoopFunction());
		}
	}
}

public static class TestInterfaces
{
	[Literal]
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	public const string statusKey = "notification.SMART.Invalid.Checksum.Error.status";

	[Literal]
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	public const string displayDateKey = "notification.SMART.Invalid.Checksum.display.date";

	[Literal]
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	public const string errorGuidListKey = "notification.SMART.Invalid.Checksum.guids";

	/// <summary>
	/// Orders by title, body, device name, date, then device GUID, and the first field that differs
	/// decides. For example, titles "A" and "B" give a negative result and the bodies are never
	/// compared. Strings compare ordinally, so case and culture have no effect and uppercase
	/// letters sort before lowercase ones.
	/// </summary>
	internal static int CompareFields(TriggerInfo self, TriggerInfo obj)
	{
		int titleOrder = string.CompareOrdinal(self._title, obj._title);
		if (titleOrder < 0)
		{
			return titleOrder;
		}
		if (titleOrder > 0)
		{
			return titleOrder;
		}
		int bodyOrder = string.CompareOrdinal(self._body, obj._body);
		if (bodyOrder < 0)
		{
			return bodyOrder;
		}
		if (bodyOrder > 0)
		{
			return bodyOrder;
		}
		int deviceNameOrder = string.CompareOrdinal(self._deviceName, obj._deviceName);
		if (deviceNameOrder < 0)
		{
			return deviceNameOrder;
		}
		if (deviceNameOrder > 0)
		{
			return deviceNameOrder;
		}
		int dateOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<DateTime>(LanguagePrimitives.GenericComparer, self._date, obj._date);
		if (dateOrder < 0)
		{
			return dateOrder;
		}
		if (dateOrder > 0)
		{
			return dateOrder;
		}
		// Only reached when all four earlier fields are equal, so the GUID option breaks the final
		// tie.
		return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpOption<string>>(LanguagePrimitives.GenericComparer, self._deviceGuid, obj._deviceGuid);
	}

	/// <summary>
	/// Same field order as CompareFields, but the date and GUID comparisons use the caller's
	/// comparer; the three string fields stay ordinal either way.
	/// </summary>
	internal static int CompareFieldsWith(IComparer comp, TriggerInfo self, TriggerInfo obj)
	{
		int titleOrder = string.CompareOrdinal(self._title, obj._title);
		if (titleOrder < 0)
		{
			return titleOrder;
		}
		if (titleOrder > 0)
		{
			return titleOrder;
		}
		int bodyOrder = string.CompareOrdinal(self._body, obj._body);
		if (bodyOrder < 0)
		{
			return bodyOrder;
		}
		if (bodyOrder > 0)
		{
			return bodyOrder;
		}
		int deviceNameOrder = string.CompareOrdinal(self._deviceName, obj._deviceName);
		if (deviceNameOrder < 0)
		{
			return deviceNameOrder;
		}
		if (deviceNameOrder > 0)
		{
			return deviceNameOrder;
		}
		int dateOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<DateTime>(comp, self._date, obj._date);
		if (dateOrder < 0)
		{
			return dateOrder;
		}
		if (dateOrder > 0)
		{
			return dateOrder;
		}
		return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpOption<string>>(comp, self._deviceGuid, obj._deviceGuid);
	}

	/// <summary>
	/// The language must be non-null, because ToLowerInvariant is called on it. Matching is
	/// case-insensitive and exact: "EN" gives "M/d/yyyy h:mm tt", but "en-US" matches nothing and
	/// falls through to "g".
	/// </summary>
	public static string getDateTimeFormat(string language)
	{
		string lang = language.ToLowerInvariant();
		if (string.Equals(lang, "de"))
		{
			return "d.M.yyyy HH:mm";
		}
		if (string.Equals(lang, "en"))
		{
			return "M/d/yyyy h:mm tt";
		}
		if (string.Equals(lang, "es"))
		{
			return "d/M/yyyy H:mm";
		}
		if (string.Equals(lang, "ja"))
		{
			return "yyyy/MM/dd HH:mm";
		}
		if (string.Equals(lang, "nl"))
		{
			return "d-M-yyyy HH:mm";
		}
		if (string.Equals(lang, "fr") || string.Equals(lang, "it") || string.Equals(lang, "pt"))
		{
			return "d/M/yyyy HH:mm";
		}
		if (string.Equals(lang, "zh-cn") || string.Equals(lang, "zh-tw"))
		{
			return "yyyy/M/d HH:mm";
		}
		// "g" is the .NET standard general date with short time pattern, so any other language
		// gets the current culture's own layout.
		return "g";
	}

	/// <summary>
	/// Alert record that compares by value. Equal fields give equal hashes and a CompareTo result
	/// of 0, so instances behave consistently in sets, dictionaries and sorted collections.
	/// </summary>
	[Serializable]
	public sealed class TriggerInfo : IEquatable<TriggerInfo>, IStructuralEquatable, IComparable<TriggerInfo>, IComparable, IStructuralComparable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal string _title;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal string _body;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal string _deviceName;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal DateTime _date;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal FSharpOption<string> _deviceGuid;

		public string Title
		{
			get
			{
				return _title;
			}
		}

		public string Body
		{
			get
			{
				return _body;
			}
		}

		public string DeviceName
		{
			get
			{
				return _deviceName;
			}
		}

		public DateTime Date
		{
			get
			{
				return _date;
			}
		}

		public FSharpOption<string> DeviceGuid
		{
			get
			{
				return _deviceGuid;
			}
		}

		public TriggerInfo(string title, string body, string deviceName, DateTime date, FSharpOption<string> deviceGuid)
		{
			_title = title;
			_body = body;
			_deviceName = deviceName;
			_date = date;
			_deviceGuid = deviceGuid;
		}

		public override string ToString()
		{
			// "%+A" is F#'s structured formatting, so the output lists each field by name.
			return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<TriggerInfo, string>>(new PrintfFormat<FSharpFunc<TriggerInfo, string>, Unit, string, string, TriggerInfo>("%+A")).Invoke(this);
		}

		public int CompareTo(TriggerInfo obj)
		{
			if (this != null)
			{
				if (obj != null)
				{
					return CompareFields(this, obj);
				}
				return 1;
			}
			if (obj != null)
			{
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// A null argument casts to null and yields 1. An object of another type throws
		/// InvalidCastException.
		/// </summary>
		public int CompareTo(object obj)
		{
			return CompareTo((TriggerInfo)obj);
		}

		public int CompareTo(object obj, IComparer comp)
		{
			TriggerInfo other = (TriggerInfo)obj;
			if (this != null)
			{
				if (other != null)
				{
					return CompareFieldsWith(comp, this, other);
				}
				return 1;
			}
			if (other != null)
			{
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Folds the fields in reverse declaration order, starting with deviceGuid, into one hash.
		/// Each step adds a fixed constant, the field's hash and the previous hash shifted both
		/// ways, so the same values in different fields give different results. Null strings add 0.
		/// </summary>
		public int GetHashCode(IEqualityComparer comp)
		{
			if (this != null)
			{
				int hash = 0;
				hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<string>>(comp, _deviceGuid) + ((hash << 6) + (hash >> 2)));
				hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<DateTime>(comp, _date) + ((hash << 6) + (hash >> 2)));
				hash = -1640531527 + (((_deviceName == null) ? 0 : _deviceName.GetHashCode()) + ((hash << 6) + (hash >> 2)));
				hash = -1640531527 + (((_body == null) ? 0 : _body.GetHashCode()) + ((hash << 6) + (hash >> 2)));
				hash = -1640531527 + (((_title == null) ? 0 : _title.GetHashCode()) + ((hash << 6) + (hash >> 2)));
				return hash;
			}
			return 0;
		}

		public sealed override int GetHashCode()
		{
			return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
		}

		/// <summary>
		/// Compares the strings ordinally, as CompareFields does, and uses the given comparer only
		/// for the date and GUID. A non-TriggerInfo obj gives false.
		/// </summary>
		public bool Equals(object obj, IEqualityComparer comp)
		{
			if (this != null)
			{
				TriggerInfo triggerInfo = obj as TriggerInfo;
				if (triggerInfo != null)
				{
					if (string.Equals(_title, triggerInfo._title))
					{
						if (string.Equals(_body, triggerInfo._body))
						{
							if (string.Equals(_deviceName, triggerInfo._deviceName))
							{
								if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<DateTime>(comp, _date, triggerInfo._date))
								{
									return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<string>>(comp, _deviceGuid, triggerInfo._deviceGuid);
								}
								return false;
							}
							return false;
						}
						return false;
					}
					return false;
				}
				return false;
			}
			return obj == null;
		}

		/// <summary>
		/// Checks fields in the same order as the comparison and stops at the first mismatch.
		/// </summary>
		public bool Equals(TriggerInfo obj)
		{
			if (this != null)
			{
				if (obj != null)
				{
					if (string.Equals(_title, obj._title))
					{
						if (string.Equals(_body, obj._body))
						{
							if (string.Equals(_deviceName, obj._deviceName))
							{
								if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<DateTime>(_date, obj._date))
								{
									return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpOption<string>>(_deviceGuid, obj._deviceGuid);
								}
								return false;
							}
							return false;
						}
						return false;
					}
					return false;
				}
				return false;
			}
			return obj == null;
		}

		/// <summary>
		/// Anything that is not a TriggerInfo, including null, is unequal.
		/// </summary>
		public sealed override bool Equals(object obj)
		{
			TriggerInfo triggerInfo = obj as TriggerInfo;
			if (triggerInfo != null)
			{
				return Equals(triggerInfo);
			}
			return false;
		}
	}

	[Serializable]
	public class DefaultHelper : IHelper
	{
		/// <summary>
		/// Flattening first means drives nested at any depth under root are checked. The filtered
		/// sequence is lazy, so the predicate runs only when the caller enumerates it, and each
		/// enumeration runs it again.
		/// </summary>
		IEnumerable<DeviceV5> TestInterfaces.IHelper.GetSMARTDrives(DeviceV5 root)
		{
			FSharpList<DeviceV5> devices = UtilitiesV5.FlattenDeviceTreeV5(root);
			return SeqModule.Filter<DeviceV5>(new SmartDriveFilter(), devices);
		}
	}

	[Serializable]
	internal sealed class LowerInvariantFunc : FSharpFunc<string, string>
	{
		[DebuggerNonUserCode]
		internal LowerInvariantFunc()
		{
		}

		public override string Invoke(string x)
		{
			// A null capability string would throw NullReferenceException here.
			return x.ToLowerInvariant();
		}
	}

	[Serializable]
	internal sealed partial class SmartDriveFilter : FSharpFunc<DeviceV5, bool>
	{
		[DebuggerNonUserCode]
		internal SmartDriveFilter()
		{
		}

		/// <summary>
		/// True when one of the device's capabilities, lowercased, is "smart".
		/// </summary>
		public override bool Invoke(DeviceV5 device)
		{
			// Lowercasing makes "SMART" and "Smart" match, but the whole string must equal
			// "smart", so a capability such as "smart-attrs" does not count. Contains stops at the
			// first match.
			return SeqModule.Contains<string>("smart", SeqModule.Map<string, string>(new LowerInvariantFunc(), device.capabilities));
		}
	}

	/// <summary>
	/// GetSMARTDrives takes the device tree's root and returns the devices it reports as
	/// SMART-capable; DefaultHelper supplies the capability-based selection.
	/// </summary>
	public interface IHelper
	{
		IEnumerable<DeviceV5> GetSMARTDrives(DeviceV5 root);
	}
}
