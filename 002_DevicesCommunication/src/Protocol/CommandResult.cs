namespace Devices.Communication.Protocol
{
    /// <summary>
    /// The outcome of one command step. Success is 0, and the toolkit spells it many ways, so
    /// those names share its value. Processed is a message weighed that was not the expected one,
    /// EarlyRetryFail under another name. The step goes on waiting after EarlyRetryFail,
    /// NonFatalFail, JunkMessage, WrongClassJunk or Retry while the junk tolerance lasts; any
    /// other result ends it as a failure.
    /// </summary>
    public enum CommandResult
    {
        Success = 0,
        OK = Success,
        Ok = Success,
        Okay = Success,
        Accepted = Success,
        Result = Success,
        Completed = Success,
        ExpectedResult = Success,
        AcceptQuiet = Success,

        EarlyRetryFail,
        Processed = EarlyRetryFail,
        NonFatalFail,
        JunkMessage,
        WrongClassJunk,
        Retry,

        Failed,
        Fatal,
        Timeout,
        Nack,
        WrongResponse,
        MismatchedResponse,
        MalformedResponse,
        Unexpected,
        Unexpected_Result,
        WrongMessageException,
    }
}
