/*
 * Values for data logging: session progress, the delimiter, how to handle an existing log file,
 * property data types and the time channel choice.
 */
namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
  public enum DataLoggingSessionState
  {
	WaitingOnTrigger = 0,
	Triggered = 1,
	PostTrigger = 2,
	Complete = 3,
	Idle = 4,
	Error = 5,
  }

  public enum Delimiter
  {
	Tab = 0,
	Comma = 1,
  }

  public enum FileConflictOperation
  {
	CreateUnique = 0,
	AppendToExisting = 1,
	OverwriteExisting = 2,
  }

  /// <summary>
  /// Values are explicit and not in declaration order, so order says nothing about the numbers.
  /// </summary>
  public enum TdmsPropertyDataType
  {
	None = 0,
	Boolean = 33,
	DateTime = 68,
	Double = 10,
	Float = 9,
	Int16 = 2,
	Int32 = 3,
	Int64 = 4,
	Int8 = 1,
	String = 32,
	UInt16 = 6,
	UInt32 = 7,
	UInt64 = 8,
	UInt8 = 5,
  }

  public enum TimeChannelOptions
  {
	NoTimeChannel = 0,
	AbsoluteTime = 1,
	SystemTime = 2,
	SystemTimeMicroseconds = 3,
	AbsoluteTimeAsDouble = 4,
	RelativeTimeToFirstStartTrigger = 5,
	RelativeTimeToSessionStart = 6,
  }
}
