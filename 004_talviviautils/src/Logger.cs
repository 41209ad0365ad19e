using System;
using System.Text;
using System.Reflection;
using System.Configuration;
using System.IO;


using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;

using System.Diagnostics;



namespace talvivia.utils
{
	/// <summary>
	/// logger class
	/// </summary>
	public class Logger
	{		
		#region log status

		/// <summary>
		/// Log a time mark.
		/// </summary>
		public const string MARKTIME	= "LOG_MARKTIME";		
		/// <summary>
		/// Log a trace message
		/// </summary>
		public const string TRACE	= "LOG_TRACE";
		/// <summary>
		/// Log a debug message
		/// </summary>
		public const string DEBUG	= "LOG_DEBUG";
		/// <summary>
		/// Log a test message
		/// </summary>
		public const string TEST	= "LOG_TEST";
		/// <summary>
		/// Log an informational message
		/// </summary>
		public const string INFO	= "LOG_INFO";
		/// <summary>
		/// Log an error message
		/// </summary>
		public const string ERROR	= "LOG_ERROR";
		/// <summary>
		/// Logs a normal message.
		/// </summary>
		public const string LOG		= "LOG_LOG";

		#region LogTime group variables

		/// <summary>
		/// The logger names must equal the appender names in the log4net configuration for
		/// ConfigureLog to retarget them.
		/// </summary>
		private static readonly log4net.ILog mUsageLog = log4net.LogManager.GetLogger("Usage");
		private static readonly log4net.ILog mNoteValidationLog = log4net.LogManager.GetLogger("NoteValidation");
		private static readonly log4net.ILog mTimerLog = log4net.LogManager.GetLogger("Timer");
		private static readonly log4net.ILog mNetworkInterruptionLog = log4net.LogManager.GetLogger("NetworkInterruption");

		public string UsageFile
		{
			set
			{
				mUsageFile = value;
				ConfigureLog( mUsageFile, mUsageLog );
			}
			get
			{
				return mUsageFile;
			}
		}

		public string TimerFile
		{
			set
			{
				mTimerFile = value;
				ConfigureLog( mTimerFile, mTimerLog );
			}
			get
			{
				return mTimerFile;
			}
		}
		
		public string NoteValidationFile
		{
			set
			{
				mNoteValidationFile = value;
				ConfigureLog( mNoteValidationFile, mNoteValidationLog );
			}
			get
			{
				return mNoteValidationFile;
			}
		}
		
		public string NetworkInterruptionFile
		{
			set
			{
				mNetworkInterruptionFile = value;
				ConfigureLog( mNetworkInterruptionFile, mNetworkInterruptionLog );
			}
			get
			{
				return mNetworkInterruptionFile;
			}
		}
		
		/// <summary>
		/// Creates the file if it is missing, then points the RollingFileAppender whose name equals
		/// the logger name at it. ActivateOptions is needed for the new File value to take effect.
		/// If no such appender exists, only the empty file is created.
		/// </summary>
		private void ConfigureLog(string log, log4net.ILog logger)
		{
			if(!File.Exists( log ))
			{
				File.Create(log).Dispose();
			}
			foreach(log4net.Appender.IAppender tmpAppender in logger.Logger.Repository.GetAppenders() )
			{
				if(tmpAppender.Name == logger.Logger.Name )
				{
					if(tmpAppender is log4net.Appender.RollingFileAppender)
					{
						((log4net.Appender.RollingFileAppender)tmpAppender).File = log;
						((log4net.Appender.RollingFileAppender)tmpAppender).ActivateOptions();
						return;
					}
				}
			}
		}

		#endregion LogTime group variables

		private string mLogFile;		
		private string mUsageFile;		
		private string mTimerFile;
		private string mNoteValidationFile;
		private string mNetworkInterruptionFile;

		/// <summary>
		/// Gets or sets the log file. Setting it opens the file for appending,
		/// or recreates it when it is larger than 10 MB.
		/// </summary>
		public string LogFile
		{
			// The previous stream is closed first. An existing file over 10 MB (10485760 bytes) is
			// deleted and recreated, otherwise it is appended to. FileShare.Read lets other
			// processes read the file while it is open. Any failure leaves LogFile null, and later
			// writes then go to the console.
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				try
				{
					if (mLogFileStream != null)
					{
						try
						{
							mLogFileStream.Flush();
							mLogFileStream.Close();
						}
						catch (Exception) {}

						mLogFileStream = null;
					}

					mLogFile = value;

					if (mLogFile != null)
					{
						if (File.Exists(mLogFile))
						{
							FileInfo logFileInfo = new FileInfo(mLogFile);
							if (logFileInfo.Length > MAX_LOG_LENGTH)
							{
								File.Delete(mLogFile);

								mLogFileStream = new FileStream(mLogFile, FileMode.Create, FileAccess.Write, FileShare.Read);
							}
							else
							{
								mLogFileStream = new FileStream(mLogFile, FileMode.Append, FileAccess.Write, FileShare.Read);
							}
						}
						else
						{
							// First see if the log file's directory exists.
							// If not, then create it and then the log file.
							string directory = Path.GetDirectoryName(mLogFile);

							if (directory != string.Empty && !Directory.Exists(directory))
							{
								Directory.CreateDirectory(directory);
							}

							mLogFileStream = new FileStream(mLogFile, FileMode.Create, FileAccess.Write, FileShare.Read);
						}
					}
				}
				catch (Exception)
				{
					// Error.  Make sure state is clean for next log attempt.
					try
					{
						try
						{
							if (mLogFileStream != null)
							{
								mLogFileStream.Close();
							}
						}
						catch (Exception) {}
					}
					finally
					{
						mLogFile = null;
						mLogFileStream = null;
					}
				}
			}
			get { return mLogFile; }
		}

		private FileStream mLogFileStream;

		/// <summary>
		/// The BOM flag affects only GetPreamble. GetBytes never emits a BOM, so none is written,
		/// and invalid characters are replaced rather than throwing.
		/// </summary>
		private UTF8Encoding mUTF8Encoding = new UTF8Encoding(true, false);

		#endregion log status

		#region constructor

		/// <summary>
		/// Turns on log4net's internal diagnostic output.
		/// </summary>
		private Logger()
		{
			log4net.Util.LogLog.InternalDebugging = true;
		}

		#endregion constructor

		#region singleton

		private static Logger sInstance;
		/// <summary>
		/// Provide access to the instance of Logger to use.
		/// </summary>
		/// <returns></returns>
		public static Logger GetInstance()
		{
			return Instance;
		}

		/// <summary>
		/// Provide a static way to get access to an instance of Logger;
		/// if none exists yet, one gets created.
		/// </summary>
		public static Logger Instance
		{
			get
			{
				// The instance is created on first access.
				if(sInstance == null)
				{
					Interlocked.CompareExchange(ref sInstance, new Logger(), null);
				}
				return sInstance;
			}
		}

		#endregion singleton

		#region write logging

		/// <summary>
		/// Logs a message to the log file.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="level"></param>
		public void LogMessage(string message, string level)
		{
			string strFileName = string.Empty;
			string strMethod = string.Empty;
			string strLineNumber = string.Empty;
			MethodBase method = null;

			try
			{
				// get date time.
				string strDate = DateTime.Now.ToString();

				// find the frame that called the method
				StackTrace st = new StackTrace(true);
				// a frame that called the original call is in index 2
				// 0-this, 1-original call, 2-calling method
				StackFrame sf = st.GetFrame(2);

				// if the frame found
				if (sf != null)
				{
					// include only the file name without path
					strFileName = Path.GetFileName(sf.GetFileName());
					method = sf.GetMethod();
					if (method != null)
					{
						strMethod = method.Name;
					}
					// The line number is "0", not empty, when the frame has no file information.
					strLineNumber = sf.GetFileLineNumber().ToString();
				}

				string threadName = Thread.CurrentThread.Name == null ? string.Empty : Thread.CurrentThread.Name;
				// The bracketed section is omitted only when all four parts are empty.
				bool needSeparator = !(
						string.IsNullOrEmpty(strFileName) && 
						string.IsNullOrEmpty(strMethod) && 
						string.IsNullOrEmpty(strLineNumber) && 
						string.IsNullOrEmpty(threadName));

				// make debug info
				StringBuilder debugInfo = new StringBuilder();

				debugInfo.Append(strDate);
				if (needSeparator)
				{
					debugInfo.Append("[");
					debugInfo.Append(strFileName);
					if (string.Empty != strMethod)
					{
						debugInfo.Append(" ");
						debugInfo.Append(strMethod);
					}
					if (string.Empty != strLineNumber)
					{
						debugInfo.Append(" ");
						debugInfo.Append(strLineNumber);
					}
					if (string.Empty != threadName)
					{
						debugInfo.Append(" :");
						debugInfo.Append(threadName);
					}
					debugInfo.Append("] ");
				}
				// The header goes on its own line and the message starts on the next.
				debugInfo.Append(Environment.NewLine);
				debugInfo.Append(message);
				message = debugInfo.ToString();
			
				WriteMessage(message, level);
			}
			catch(Exception exc)
			{
				try
				{
					// If logging the failure also fails, the error is dropped.
					WriteMessage("Error in Logger: " + exc.ToString(), "ERROR");
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Each write is flushed so the file stays complete if the process ends. Without an open
		/// file, output goes to the console.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected void WriteMessage(string pMessage, string pLevel)
		{
			if (mLogFileStream != null)
			{
				string logString = "[" + pLevel + "] - " + pMessage + Environment.NewLine;
				byte[] asByteArray = mUTF8Encoding.GetBytes(logString);

				mLogFileStream.Write(asByteArray, 0, asByteArray.Length);
				mLogFileStream.Flush();
			}
			else
			{
				Console.Out.WriteLine("[" + pLevel + "] - " + pMessage);
			}
		}
		#endregion write logging

		#region getLastError

		/// <summary>
		/// Returns the last 1600 characters of the log file's contents.
		/// The log file is flushed, closed and then reopened.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public String GetLastError()
		{
			try
			{
				if (mLogFileStream != null)
				{
					// Closed so the whole file can be read. It is reopened through the LogFile
					// setter, which deletes and recreates a file over 10 MB.
					mLogFileStream.Flush();
					mLogFileStream.Close();

					String output = null;
					
					using (StreamReader file = File.OpenText(LogFile))
					{
						output = file.ReadToEnd();
					}

					// Don't forget to dump our references to the log file...
					mLogFileStream = null;
					LogFile = mLogFile;

					if (output.Length > 1600)
					{
						output = output.Substring(output.Length - 1600);
					}
					return output;
				}
			}
			catch
			{
				// A failed read leaves the stream closed; the log file is opened again so later
				// writes still reach it.
				if (mLogFileStream != null && !mLogFileStream.CanWrite)
				{
					mLogFileStream = null;
					LogFile = mLogFile;
				}
			}

			// Returns null when no log file is open or when reading fails.
			return null;
		}
		#endregion getLastError

		#region LogTime log message
		/// <summary>
		/// Log a message in the Usage log.
		/// </summary>
		/// <param name="message"></param>
		public void Usage(string message)
		{
			mUsageLog.Info(message);
		}
		
		/// <summary>
		/// Log a message in the Timer log.
		/// </summary>
		/// <param name="message"></param>
		public void Timer(string message)
		{
			mTimerLog.Info(message);
		}
		
		/// <summary>
		/// Log a message in the NoteValidation log.
		/// </summary>
		/// <param name="message"></param>
		public void NoteValidationError(string message)
		{
			mNoteValidationLog.Error(message);
		}

		public void NoteValidationInfo(string message)
		{
			mNoteValidationLog.Info(message);
		}
		/// <summary>
		/// Log a message in the NetworkInterruption log.
		/// </summary>
		/// <param name="message"></param>
		public void NetworkInterruption(string message)
		{
			mNetworkInterruptionLog.Debug(message);
		}


		#endregion LogTime log message

		#region write log message

		/// <summary>
		/// This is fundamentally a no-op unless Logger is configured with the TRACE macro defined.
		/// </summary>
		/// <param name="message"></param>
		[System.Diagnostics.Conditional(TRACE)]
		public void Trace(string message)
		{
			LogMessage(message, "TRACE");
		}

		/// <summary>
		/// This is fundamentally a no-op unless Logger is configured with the TRACE macro defined.
		/// </summary>
		/// <param name="message"></param>
		[System.Diagnostics.Conditional(TRACE)]
		public void Trace(char[] message)
		{
            string messages = new string(message);
			LogMessage(messages, "TRACE");
		}


		/// <summary>
		/// This is fundamentally a no-op unless Logger is configured with the DEBUG macro defined.
		/// </summary>
		/// <param name="message"></param>
		[System.Diagnostics.Conditional(DEBUG)]
		public void Debug(string message)
		{
			LogMessage(message, "DEBUG");
		}
		
		/// <summary>
		/// This is fundamentally a no-op unless Logger is configured with the DEBUG macro defined.
		/// </summary>
		/// <param name="message"></param>
		[System.Diagnostics.Conditional(DEBUG)]
		public void Debug(char[] message)
		{
            string messages = new string(message);
			LogMessage(messages, "DEBUG");
		}

		/// <summary>
		/// Conditional is evaluated at the call site. Calls compile only in files that define
		/// LOG_ERROR and are removed everywhere else.
		/// </summary>
		[System.Diagnostics.Conditional(ERROR)]
		public void Error(string message)
		{
			LogMessage(message, "ERROR");
		}
		
		[System.Diagnostics.Conditional(ERROR)]
		public void Error(string message, Exception exc)
		{
			LogMessage(message + "\nEXCEPTION TEXT:\n" + exc.ToString(), "ERROR");
		}

		/// <summary>
		/// Log an info message.
		/// </summary>
		/// <param name="message">The message</param>
        [System.Diagnostics.Conditional(INFO)]
		public void Info(string message)
		{
			// "INFO " is padded to five characters to line up with ERROR and DEBUG.
			LogMessage(message, "INFO ");
		}

		/// <summary>
		/// Logs a test message.
		/// This is fundamentally a no-op unless Logger is configured with the TEST macro defined.
		/// </summary>
		/// <param name="message"></param>
		[Conditional(TEST)]
		public void Test(string message)
		{
			LogMessage(message, "TEST ");
		}

		/// <summary>
		/// Logs a test message.
		/// This is fundamentally a no-op unless Logger is configured with the TEST macro defined.
		/// </summary>
		/// <param name="message"></param>
		[Conditional(TEST)]
		public void Test(char[] message)
		{
            string messages = new string(message);
			LogMessage(messages, "TEST");
		}
		#endregion write log message
        
		#region constants
		/// <summary>
		/// Maximum size of log file after which is is cleared before start of a new session.
		/// </summary>
		private	const int MAX_LOG_LENGTH = 10 * 1024 * 1024;

		#endregion constants
	}
}
