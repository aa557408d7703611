using System;
using Common.Interfaces;
namespace Common {
    // Used to guide blocking threads to a thread safe way to get objects from async calls
    public class Holster<T> {
        public T Ref;
        public Exception Exception;
    }
    public static class WaitTo {
        public static System.Func<IBlockingSignaller> MutexFactoryOverride { get; set; }
        // This primitive will be used by all code that wish's to perform a blocking GET operation on an async bus
        public static T Get<T>(Action<IBlockingSignaller, Holster<T>> asyncOperation) {
            // Ref starts at default(T), so a failed or never-completed operation cannot leak a
            // stale value; on failure nothing is returned because the exception is thrown first.
            var closure = new Holster<T>() { Ref = default(T) };
            // The signaller is disposed after the wait, so asyncOperation must signal before
            // returning control only through this instance; signalling after disposal is not
            // guarded here.
            using(var mutex = DILocator.Instance.New<IBlockingSignaller>()) { 
                asyncOperation(mutex, closure);
                // Blocks with no timeout: if the async operation never calls Signal, the calling
                // thread waits forever.
                mutex.WaitForSignal();
            }
            // Exception is checked after the wait, so the async side must store it before
            // signalling.
            if(closure.Exception != null) {
                // wrap in a new exception here so that any async based stack frame is added to continue to catch blocks
                throw new Exception("WaitTo.Get's task failed, see inner exception. (" + closure.Exception.Message + ")", closure.Exception);
            }
            return closure.Ref;
        }
        // This cleanup routine helps remove the need for continuations to nest for mutual exclusion locking by providing a common execution naunce
        public static void GetCleanup<T>(T responseResult, Exception exception, IBlockingSignaller token, Holster<T> closure, ILog log) {
            // Exactly one of Exception or Ref is set, and the exception takes priority even if a
            // result was also passed.
            if(exception != null) {
                closure.Exception = exception;
                // Since the user thread is closed, this function has to take responsibility for printing the exceptions
                if(log != null) {
                    log.ExceptionReport(exception);
                }
            } else {
                closure.Ref = responseResult;
            }
            // Signal comes last so the waiting thread only reads the holster after it has been
            // filled.
            token.Signal();
        }
      }
}
