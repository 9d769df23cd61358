/*
 * Keeps one process-wide stack of cleanup callbacks and runs them when the application domain
 * unloads or the process exits. The static constructor creates the lock and then the single
 * instance, whose private constructor subscribes one handler to both events. AddHandler pushes
 * callbacks under the shared lock, and the unload handler walks the stack under the same lock. Two
 * exception types report module load failures; the second carries a nested exception next to the
 * primary one, serializes it and prints both.
 */
using System;
using System.Collections;

using System.Runtime.CompilerServices;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;


namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload, so pushing and running callbacks never
        /// overlap.
        /// </summary>
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is assigned before the instance exists, so AddHandler can lock as soon as
            // the instance is reachable.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            // Marks the try/finally that the lock statement expands to as a constrained execution
            // region, so its code is prepared before it runs.
            RuntimeHelpers.PrepareConstrainedRegions();
            lock (@lock)
            {
                // Stack enumeration starts at the top, so the handler added last runs first.
                foreach (EventHandler callback in this)
                {
                    callback(source, arguments);
                }
            }
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            lock (@lock)
            {
                // Prepares the handler's code now, so it can run inside the constrained region at
                // unload.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // A single delegate serves both DomainUnload and ProcessExit.
            EventHandler domainSingletonHandler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += domainSingletonHandler;
            AppDomain.CurrentDomain.ProcessExit += domainSingletonHandler;
        }
    }

    [global::System.Serializable]
    internal class ModuleLoadException : Exception
    {
        public const string Nested = @"A nested exception occurred after the primary exception that caused the C++ module to fail to load.
";

        protected ModuleLoadException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }
    }


    [global::System.Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private const string formatString = @"
{0}: {1}
--- Start of primary exception ---
{2}
--- End of primary exception ---

--- Start of nested exception ---
{3}
--- End of nested exception ---
";
        private Exception nestedException;

        protected ModuleLoadExceptionHandlerException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
         : base(info, context)
        {
            // Reads back the value that GetObjectData stored under the same key.
            this.NestedException =
              (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException,
 Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException { get { return nestedException; } set { nestedException = value; } }

        public override string ToString()
        {
            // A null inner or nested exception becomes an empty string, so the format always gets
            // four arguments.
            string innerStr = this.InnerException != null ?
          this.InnerException.ToString() : String.Empty;
            string nestedStr = this.NestedException != null ?
          this.NestedException.ToString() : String.Empty;
            // The placeholders are {0} for the type, {1} for the message, {2} for the primary
            // exception and {3} for the nested one.
            return String.Format(ModuleLoadExceptionHandlerException.formatString,
          new object[] { this.GetType(), this.Message != null ? this.Message : string.Empty, innerStr, nestedStr });
        }

        [SecurityCritical]
        public override void GetObjectData(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            // This key must match the one read in the serialization constructor, or the nested
            // exception is lost.
            info.AddValue("NestedException", this.NestedException,
          typeof(Exception));
        }
    }
}
