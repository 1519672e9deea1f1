using System;

namespace Shared
{
	/// <summary>
	/// Message type in the driver message header; travels as two bytes (UInt16).
	/// </summary>
	public enum DataTypeID
	{
		Invalid = 0,
		CryptMsg,
		NetConfig,
		FsConfig,
		License,
		Action,
		Nonce,
		Result
	}

	/// <summary>
	/// Request kind of a BeldetroDrvCryptMsg; travels as one byte.
	/// </summary>
	public enum MsgType : byte
	{
		Invalid = 0,
		Get,
		Set,
		DoIt,
		Response
	}

	/// <summary>
	/// Event of a GroupEvent sent between panel and service.
	/// </summary>
	public enum gevent
	{
		GetConfig,
		SetConfig,
		sendliz,
		sendlizdate
	}

	public enum ServiceCodes
	{
	}

	/// <summary>
	/// Marks the objects an InstrumentedList may hold (Computer, Group).
	/// </summary>
	public interface ConfigObject
	{
	}

	/// <summary>
	/// Request to the licence server for an item, sent by LicenseTools.LicenseRequestUpdate.
	/// </summary>
	[Serializable]
	public class LizItem
	{
		public enum Action
		{
			get
		}

		public string code;
		public Action action;
		public object item;
	}
}
