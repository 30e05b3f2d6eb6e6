using System;
namespace Cydemex.TalroZa.Server.Acl.BaseClasses
{
    /// <summary>
    /// Relays debug, info, warning and error messages, plus halt requests, from generation tasks to
    /// the caller's handlers.
    /// </summary>
    public class AclGeneratorBase : IMessageRelay
    {
        #region Event-definitions

        /// <summary>
        /// Event that relays debug-information from the regeneration/create tasks
        /// </summary>
        public virtual event ReportableEventHandler Debug;

        /// <summary>
        /// Event that relays error-information from the regeneration/create tasks
        /// </summary>
        public virtual event ReportableEventHandler Error;

        /// <summary>
        /// Event that relays info-information from the regeneration/create tasks
        /// </summary>
        public virtual event ReportableEventHandler Info;

        /// <summary>
        /// Event that relays warning-information from the regeneration/create tasks
        /// </summary>
        public virtual event ReportableEventHandler Warn;

        /// <summary>
        /// Subscribers answer by setting Halt on the arguments they receive.
        /// </summary>
        public event RequestHaltInformationEventHandler RequestHaltInformation;


        #endregion

        #region Message reporting methods (protected)
        protected virtual void OnDebug(string message)
        {
            // Copying the delegate to a local keeps it from becoming null between the check and
            // the call if a handler unsubscribes.
            ReportableEventHandler e = Debug;

            if (e != null)
            {
                e(this, new ReportableEventArgs(message));
            }
        }

        protected virtual void OnDebug(string message, params object[] args)
        {
            ReportableEventHandler e = Debug;

            if (e != null)
            {
                // The message is a format string, so literal braces must be doubled.
                e(this, new ReportableEventArgs(string.Format(message, args)));
            }
        }

        protected virtual void OnError(string message, Exception e)
        {
            ReportableEventHandler handler = Error;

            if (handler != null)
            {
                handler(this, new ReportableEventArgs(message, e));
            }
        }

        protected virtual void OnError(string message, Exception e, params object[] args)
        {
            ReportableEventHandler handler = Error;

            if (handler != null)
            {
                handler(this, new ReportableEventArgs(string.Format(message, args), e));
            }
        }

        protected virtual void OnInfo(string message)
        {
            ReportableEventHandler e = Info;

            if (e != null)
            {
                e(this, new ReportableEventArgs(message));
            }
        }

        protected virtual void OnInfo(string message, params object[] args)
        {
            ReportableEventHandler e = Info;

            if (e != null)
            {
                e(this, new ReportableEventArgs(string.Format(message, args)));
            }
        }

        protected virtual void OnWarn(string message, Exception e)
        {
            ReportableEventHandler handler = Warn;

            if (handler != null)
            {
                handler(this, new ReportableEventArgs(message, e));
            }
        }

        protected virtual void OnWarn(string message, Exception e, params object[] args)
        {
            ReportableEventHandler handler = Warn;

            if (handler != null)
            {
                handler(this, new ReportableEventArgs(string.Format(message, args), e));
            }
        }

        /// <summary>
        /// Used to request abortion of any long query
        /// </summary>
        protected void OnRequestHaltInformation(HaltInformationEventArgs args)
        {
            RequestHaltInformationEventHandler e = RequestHaltInformation;

            if (e != null)
            {
                // With several subscribers, each one sees the value the previous ones set, and the
                // last write decides.
                e(args);
            }
        }

        /// <summary>
        /// Determine in a long-running loop or query if execution should abort
        /// </summary>
        /// <returns>True if execution is to be stopped at first read, false if it should remain</returns>
        protected bool DoHalt()
        {
            // Halt starts false, so with no subscriber execution continues.
            HaltInformationEventArgs args = new HaltInformationEventArgs();

            OnRequestHaltInformation(args);

            return args.Halt;
        }

        /// <summary>
        /// For other assemblies that needs to propage error messages
        /// </summary>
        /// <param name="format">The message format</param>
        /// <param name="e">The exception</param>
        /// <param name="args">The format arguments</param>
        public void ForwardOnError(string format, Exception e, params object[] args)
        {
            // Lets code holding only an IMessageRelay, such as AnvandarProfil, raise this object's
            // events.
            OnError(format, e, args);
        }

        public void ForwardOnWarn(string format, Exception e, params object[] args)
        {
            OnWarn(format, e, args);
        }

        public void ForwardOnInfo(string format, params object[] args)
        {
            OnInfo(format, args);
        }

        public void ForwardOnError(string format, Exception e)
        {
            OnError(format, e);
        }

        public void ForwardOnWarn(string format, Exception e)
        {
            OnWarn(format, e);
        }

        public void ForwardOnInfo(string message)
        {
            OnInfo(message);
        }

        public void ForwardOnDebug(string format, params object[] args)
        {
            OnDebug(format, args);
        }

        public void ForwardOnDebug(string message)
        {
            OnDebug(message);
        }

        #endregion
    }

    public class HaltInformationEventArgs : EventArgs
    {
        private bool _Halt;

        /// <summary>
        /// Should executioon of the handler be stopped (is only a notice if user wants to abort - response is then set using Halt)
        /// </summary>
        public bool Halt
        {
            get { return _Halt; }
            set { _Halt = value; }
        }

        public HaltInformationEventArgs()
            : base()
        {
            // Continuing is the default until a handler asks to stop.
            this.Halt = false;
        }
    }

    public class ReportableEventArgs : EventArgs
    {
        private Exception _ErrorException;
        private string _Message;

        public ReportableEventArgs(string message)
        {
            this.Message = message;
        }

        public ReportableEventArgs(string message, Exception errorException)
            : this(message)
        {
            // The exception is optional. The message-only constructor leaves it null.
            this.ErrorException = errorException;
        }

        public Exception ErrorException
        {
            get { return _ErrorException; }
            set { _ErrorException = value; }
        }

        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }
    }
}
