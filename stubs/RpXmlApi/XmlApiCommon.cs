// Stand-in for the RpXmlApi.XmlApiCommon library: the CSTA XML (ECMA-323) requests, responses,
// events and enums that CRMMapper exchanges, ready for XmlSerializer. Each message creates its
// nested members in its constructor, since CRMMapper fills them without new.
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RpXmlApi.XmlApiCommon
{
	#region Enums
	public enum OPERATION
	{
		CommandFailed, DeviceNotKnown, DeviceNotOfferable, FailedWithoutReason, FolderNonexistent,
		IllegalServiceType, IncorrectRecordingMode, InvalidCallID, InvalidCallState, InvalidCorrelatorData,
		InvalidMonitoredDevice, InvalidRecordingHandle, MessageNonexistent, MonitoringNotSupported,
		NoActiveCall, ObjectNotKnown, RecordingAlreadyInProgress, UnacceptableStateForOperation
	}

	public enum CAUSE
	{
		Normal, Alerting, BusyDestination, Callback, ChangeHoldSource, Consultation, MakeCall, NewCall,
		Recall, Redirected, Transfer
	}

	public enum LOCAL_CONNECTION_INFO { Connected, Alerting }

	public enum LAST_REDIRECTION_DEVICE { none, SipUriAddress }

	public enum ADDRESS_TYPE { IPAddress }

	public enum MONITOR_STATUS { Idle, Originating, Alerting, Active, OnHold, RequestingFeature, Null }

	/// <summary>What the server could not read.</summary>
	public enum ERRORS { InvalidMessage, UnknownMessage }
	#endregion

	#region Parts
	public class ConnectionID
	{
		public string callID;
		public string deviceID;
	}

	public class Device
	{
		public string deviceIdentifier;
	}

	public class LastRedirectionDevice
	{
		public string Item;
		public LAST_REDIRECTION_DEVICE ItemElementType;
	}

	public class MonitorObject
	{
		public string deviceObject;
	}

	public class KeyPrivate
	{
		public string keyNumber;
	}

	public class EventPrivateData
	{
		public KeyPrivate @private = new KeyPrivate();
	}

	public class FolderInfo
	{
		public string folderPath;
		public string deleteTarget;
		public string recordingTrackNumber;
	}

	public class FolderPrivateData
	{
		public FolderInfo Folder = new FolderInfo();
	}

	public class DeletedMessage
	{
		public string folderPath;
		public string message;
	}

	public class DeleteInfo
	{
		public DeletedMessage deletedEvent = new DeletedMessage();
	}

	public class DeletePrivateData
	{
		public DeleteInfo DeleteInfo = new DeleteInfo();
	}

	public class AddressInfo
	{
		public string address;
		public ADDRESS_TYPE addressType;
	}

	public class DestInfo
	{
		public AddressInfo destinationAddressInfo = new AddressInfo();
	}

	public class DestPrivateData
	{
		public DestInfo DestInfo = new DestInfo();
	}

	public class UserData
	{
		public string Item;
	}

	public class DeviceInfo
	{
		public string deviceID;
		public AddressInfo addressInfo = new AddressInfo();
		public string deviceKind;
		public string videoSignalPort;
		public AddressInfo mineAddressInfo = new AddressInfo();
		public string mineVideoSignalPort;
	}

	public class DeviceInfoListItem
	{
		public string deviceID;
		public string deviceKind;
		public string nickname;
		public string exName;
		public string jpnSyllabary;
	}

	public class UserPrivate
	{
		public DeviceInfo deviceInfoEx;
		[XmlArrayItem(typeof(DeviceInfoListItem))]
		public ArrayList callingDeviceInfo;
	}

	public class CallInfoPrivate
	{
		public UserPrivate UserPrivate = new UserPrivate();
	}

	public class ConnectionListItem
	{
		public ConnectionID newConnection = new ConnectionID();
		public ConnectionID oldConnection = new ConnectionID();
		public ConnectionID endpoint = new ConnectionID();
	}
	#endregion

	#region Requests
	public class MonitorStart
	{
		public MonitorObject monitorObject = new MonitorObject();
	}

	public class MonitorStop
	{
		public string monitorCrossRefID;
	}

	public class MakeCall
	{
		public string calledDirectoryNumber;
	}

	public class AnswerCall
	{
		public ConnectionID callToBeAnswered = new ConnectionID();
	}

	public class ClearConnection
	{
		public ConnectionID connectionToBeCleared = new ConnectionID();
	}

	public class HoldCall
	{
		public ConnectionID callToBeHeld = new ConnectionID();
	}

	public class RetrieveCall
	{
		public ConnectionID callToBeRetrieved = new ConnectionID();
	}

	public class DeflectCall
	{
		public ConnectionID callToBeDiverted = new ConnectionID();
		public string newDestination;
	}

	public class DialDigits
	{
		public string callID;
		public string digits;
	}

	public class SingleStepTransferCall
	{
		public ConnectionID activeCall = new ConnectionID();
		public string transferredTo;
		public CAUSE reason;
	}

	public class SingleStepConferenceCall
	{
		public string deviceToJoin;
	}

	public class RecordMessage
	{
		/// <summary>Null records the current call.</summary>
		public ConnectionID callToBeRecorded;
	}

	public class SuspendRecording
	{
		public ConnectionID connection = new ConnectionID();
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class ResumeRecording
	{
		public ConnectionID connection = new ConnectionID();
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class PlayMessage
	{
		public string messageToBePlayed;
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class DeleteMessage
	{
		public string messageToBeDeleted;
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class AssociateData
	{
		public string deviceInfo;
	}

	public class SendUserInformation
	{
		public ConnectionID existingCall = new ConnectionID();
		public UserData userData = new UserData();
		public DestPrivateData privateData = new DestPrivateData();
	}
	#endregion

	#region Responses
	public class CSTAErrorCode
	{
		public OPERATION Opcode;
	}

	public class MonitorStartResponse
	{
		public string monitorCrossRefID;
	}

	public class MakeCallResponse
	{
		public ConnectionID callingDevice = new ConnectionID();
	}

	public class AnswerCallResponse { }

	public class ClearConnectionResponse { }

	public class HoldCallResponse { }

	public class RetrieveCallResponse { }

	public class SingleStepTransferCallResponse
	{
		public ConnectionID transferredCall = new ConnectionID();
	}

	public class RecordMessageResponse
	{
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class SuspendResponse
	{
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class ResumeResponse
	{
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class PlayMessageResponse { }

	public class DeleteMessageResponse { }

	public class AssociateDataResponse { }

	public class SendUserInformationResponse { }
	#endregion

	#region Events
	public class MonitorEvent
	{
		public string monitorCrossRefID;
	}

	/// <summary>An event about a call: its cause and the call's key number.</summary>
	public class CallEvent : MonitorEvent
	{
		public CAUSE cause;
		public EventPrivateData privateData = new EventPrivateData();
	}

	public class OriginatedEvent : CallEvent
	{
		public ConnectionID originatedConnection = new ConnectionID();
		public Device callingDevice = new Device();
		public Device calledDevice = new Device();
		public LOCAL_CONNECTION_INFO localConnectionInfo;
	}

	public class NetworkReachedEvent : CallEvent
	{
		public ConnectionID outboundConnection = new ConnectionID();
		public Device callingDevice = new Device();
		public Device calledDevice = new Device();
		public Device networkInterfaceUsed = new Device();
		public LastRedirectionDevice lastRedirectionDevice = new LastRedirectionDevice();
	}

	public class DeliveredEvent : CallEvent
	{
		public ConnectionID connection = new ConnectionID();
		public Device alertingDevice = new Device();
		public Device callingDevice = new Device();
		public Device calledDevice = new Device();
		public Device associatedCalledDevice = new Device();
		public LastRedirectionDevice lastRedirectionDevice = new LastRedirectionDevice();
		public LOCAL_CONNECTION_INFO localConnectionInfo;
	}

	public class EstablishedEvent : CallEvent
	{
		public ConnectionID establishedConnection = new ConnectionID();
		public Device answeringDevice = new Device();
		public Device callingDevice = new Device();
		public Device calledDevice = new Device();
		public Device associatedCallingDevice = new Device();
		public LastRedirectionDevice lastRedirectionDevice = new LastRedirectionDevice();
	}

	public class HeldEvent : CallEvent
	{
		public ConnectionID heldConnection = new ConnectionID();
		public Device holdingDevice = new Device();
	}

	public class RetrievedEvent : CallEvent
	{
		public ConnectionID retrievedConnection = new ConnectionID();
		public Device retrievingDevice = new Device();
		public Device calledDevice = new Device();
		public LOCAL_CONNECTION_INFO localConnectionInfo;
	}

	public class ConferencedEvent : CallEvent
	{
		public ConnectionID primaryOldCall = new ConnectionID();
		public Device conferencingDevice = new Device();
		public List<ConnectionListItem> conferenceConnections = new List<ConnectionListItem>();
	}

	public class TransferredEvent : CallEvent
	{
		public ConnectionID primaryOldCall = new ConnectionID();
		public Device transferringDevice = new Device();
		public Device transferredToDevice = new Device();
		public List<ConnectionListItem> transferredConnections = new List<ConnectionListItem>();
	}

	public class ConnectionClearedEvent : CallEvent
	{
		public ConnectionID droppedConnection = new ConnectionID();
		public Device releasingDevice = new Device();
	}

	public class CallClearedEvent : CallEvent
	{
		public ConnectionID clearedCall = new ConnectionID();
	}

	public class FailedEvent : CallEvent
	{
		public ConnectionID failedConnection = new ConnectionID();
		public Device failingDevice = new Device();
		public Device callingDevice = new Device();
		public Device calledDevice = new Device();
		public LOCAL_CONNECTION_INFO localConnectionInfo;
	}

	public class RecordEvent : MonitorEvent
	{
		public string message;
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class SuspendRecordEvent : MonitorEvent
	{
		public ConnectionID connection = new ConnectionID();
		public FolderPrivateData privateData = new FolderPrivateData();
	}

	public class PlayMessageEvent : MonitorEvent { }

	public class PrivateEvent
	{
		public DeletePrivateData privateData = new DeletePrivateData();
	}

	public class CallInformationEvent : MonitorEvent
	{
		public Device device = new Device();
		public List<Device> callingDevice = new List<Device>();
		public UserData userData = new UserData();
		public CallInfoPrivate privateData = new CallInfoPrivate();
	}
	#endregion
}
