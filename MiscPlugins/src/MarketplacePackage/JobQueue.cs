/*
 * Runs named jobs one after another, where each job reports completion through a callback it is
 * given. A success reports progress and starts the next job. A failure stops the run, records the
 * job's name in FailedJob and passes the error to the result callback, leaving later jobs queued.
 * ErrorResult carries a message key and an optional single argument; ShowErrorDialog accepts
 * either an ErrorResult or a plain string.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
    internal class ErrorResult
    {
        //error however we can provide some custom hinting for the end user
        public string Message;

        public string[] MessageArgs;

        /// <summary>
        /// MessageArgs stays null when no argument is given.
        /// </summary>
        public ErrorResult(string _msg, string _arg = null)
        {
            Message = _msg;

            if (_arg != null)
            {
                MessageArgs = new string[] { _arg };
            }
        }
    }

    internal class JobQueue
    {
        public class Job
        {
            public JobFunc m_func;
            public string m_name;

            public Job(JobFunc _func, string _name = null)
            {
                m_func = _func;
                m_name = _name != null ? _name : String.Empty;
            }
        }

        public delegate void JobFunc(JobResultCallback _result);

        private Queue<Job> m_jobs = new Queue<Job>();
        private JobResultCallback m_resultCallback;
        private JobProgressCallback m_progressCallback;
        private int m_jobCount;

        public string FailedJob { get; private set; } //so we can provide some context to the user that something isnt right

        public void AddJob(string _name, JobFunc _jobDel)
        {
            m_jobs.Enqueue(new Job(_jobDel, _name));
        }

        public void Run(JobResultCallback _result, JobProgressCallback _progressCallback)
        {
            m_resultCallback = _result;
            m_progressCallback = _progressCallback;

            // The total is fixed when Run starts and is the divisor for progress; with 4 jobs, the
            // first success reports (4 - 3) * 100 / 4 = 25.
            m_jobCount = m_jobs.Count;

            FailedJob = String.Empty;

            ExecuteNextJob();
        }

        private void ExecuteNextJob()
        {
            // An empty queue reports success with a null message, including a Run with no jobs,
            // where no division takes place.
            if (m_jobs.Count == 0)
            {
                m_resultCallback(true, null);
                return;
            }

            Job currentJob = m_jobs.Dequeue();
            Log.WriteLine(eLog.Developer, "Starting job:{0}...", currentJob.m_name);

            try
            {
                // ExecuteNextJob is called from inside the job's callback, so jobs that complete
                // synchronously run nested on the same call stack.
                currentJob.m_func((bool _bSuccess, object _msg ) => 
                {
                    if (_bSuccess)
                    {
                        float progressPercentage = ((m_jobCount - m_jobs.Count) * 100.0f) / m_jobCount;
                        if (m_progressCallback != null)
                        {
                            m_progressCallback(progressPercentage);
                        }

                        ExecuteNextJob();
                    }
                    else
                    {
                        Log.WriteLine(eLog.Developer, "FAILED job:{0}", currentJob.m_name);
                        string errorMsg = _msg as string;
                        if (errorMsg != null)
                        {
                            Log.WriteLine(eLog.Developer, "- with error:{0}", errorMsg);
                        }

                        FailedJob = currentJob.m_name;
                        m_resultCallback(false, _msg );
                    }
                });
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Developer, "FAILED job:{0} with exception:{1}", currentJob.m_name, e.ToString());
                FailedJob = currentJob.m_name;
                m_resultCallback(false, e.Message );
            }
        }

        /// <summary>
        /// When no message can be taken from _obj, or it is empty, the title is used as the message
        /// too.
        /// </summary>
        internal static void ShowErrorDialog(string title, object _obj)
        {
            // treat Error class or just a string
            string msg = null;
            string[] args = null;

            if (_obj is ErrorResult)
            {
                ErrorResult errorResult = (ErrorResult)_obj;
                msg = errorResult.Message;
                args = errorResult.MessageArgs;
            } 
            else if (_obj is string)
            {
                msg = _obj as string;
            }

            if (String.IsNullOrEmpty(msg))
            {
                msg = title;
            }

            MessageDialog.ShowWarning(title, msg, args);
        }
    }
}
