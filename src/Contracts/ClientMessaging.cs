using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using VALSAFEN.Messaging;

namespace VALSAFEN.Contracts.Infiniscale.ClientMessaging
{
	/// <summary>
	/// The messaging web service: whether messaging is on for a user, and the message that waits for them
	/// </summary>
	[ServiceContract]
	public interface IClientMessagingService
	{
		[OperationContract]
		IsMessagingEnabledResult IsMessagingEnabled(IsMessagingEnabledRequest request);

		/// <returns>The first message not yet shown to the user, or null</returns>
		[OperationContract]
		GetMessageResult GetMessage(GetMessageRequest request);
	}

	[DataContract]
	public class IsMessagingEnabledRequest
	{
		[DataMember] public DateTime ClientTime { get; set; }
		[DataMember] public string SystemName { get; set; }
		[DataMember] public string UserName { get; set; }
		[DataMember] public string EncryptPassword { get; set; }
	}

	[DataContract]
	public class IsMessagingEnabledResult
	{
		[DataMember] public bool IsEnabled { get; set; }
	}

	[DataContract]
	public class GetMessageRequest : IsMessagingEnabledRequest
	{
		/// <summary>
		/// The messages already shown, with the time each was shown; null asks for any message
		/// </summary>
		[DataMember] public ReceivedMessages LastMessages { get; set; }
		[DataMember] public DateTime? LastBackupDate { get; set; }
		[DataMember] public long BackupSetFilesSize { get; set; }
		[DataMember] public long BackupSetFilesCount { get; set; }
		[DataMember] public long ScannedFilesSize { get; set; }
		[DataMember] public long ScannedFilesCount { get; set; }
		[DataMember] public long ProtectedFilesSize { get; set; }
		[DataMember] public long ProtectedFilesCount { get; set; }
	}

	[DataContract]
	public class GetMessageResult
	{
		[DataMember] public int MessageId { get; set; }
		[DataMember] public string MessageUrl { get; set; }
		/// <summary>
		/// Posted as the page's form body
		/// </summary>
		[DataMember] public byte[] RequestParameters { get; set; }
		[DataMember] public int CheckFrequencyInHours { get; set; }
		/// <summary>
		/// The time of day to show the message at; null shows it at once
		/// </summary>
		[DataMember] public DateTime? ShowTime { get; set; }
		[DataMember] public int WindowWidth { get; set; }
		[DataMember] public int WindowHeight { get; set; }
	}
}
