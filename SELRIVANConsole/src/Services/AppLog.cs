/*
 * Collects application messages into two sinks: a newest-first list of at most twelve short lines
 * for the UI, and a daily support log file written through SupportLogWriter. Info, Success, Warn
 * and Error feed both sinks through WriteUiAndFile, while Detail and the session start and end
 * markers go only to the file. When a call arrives off the UI thread, the UI update is queued onto
 * the WPF dispatcher, and file appends are serialised by a private lock. Write failures are
 * swallowed, so logging never throws into callers.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using QuanoVex;

namespace SELRIVANConsole.Services;

public sealed class AppLog : IAppLog, IDisposable
{
	/// <summary>
	/// Serialises AppendLine calls on the single shared writer, because the public log methods may
	/// be called from any thread.
	/// </summary>
	private readonly object _gate = new();
	private readonly SupportLogWriter _writer;
	public ObservableCollection<string> Lines { get; } = new();
	public string LogDirectory { get; }
	public string SupportLogPath { get; }

	public AppLog()
	{
		LogDirectory = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"WELRETEC", "SELRIVANConsole", "logs");
		Directory.CreateDirectory(LogDirectory);
		// The yyyyMMdd stamp is taken once at construction, so a session that runs past midnight
		// keeps writing to the file for the day it started.
		SupportLogPath = Path.Combine(LogDirectory, $"support-{DateTime.Now:yyyyMMdd}.mbclog");
		_writer = new SupportLogWriter(SupportLogPath, null);
		WriteEncrypted("INFO", $"WELRETEC Boost Controller Console session start {DateTime.Now:O}  machine={Environment.MachineName}  user={Environment.UserName}");
	}

	public void Info(string userMessage) => WriteUiAndFile("INFO", userMessage);
	public void Success(string userMessage) => WriteUiAndFile("OK", userMessage);
	public void Warn(string userMessage) => WriteUiAndFile("WARN", userMessage);
	public void Error(string userMessage) => WriteUiAndFile("ERR", userMessage);
	public void Detail(string technicalMessage)
	{
		if (string.IsNullOrWhiteSpace(technicalMessage))
			return;
		WriteEncrypted("DETAIL", technicalMessage);
	}

	private void WriteUiAndFile(string level, string userMessage)
	{
		if (string.IsNullOrWhiteSpace(userMessage))
			return;
		// The UI line keeps only hour and minute plus the trimmed text, while the file line gets
		// the untrimmed message with a millisecond timestamp.
		string uiLine = $"{DateTime.Now:HH:mm}  {userMessage.Trim()}";
		var d = Application.Current?.Dispatcher;
		// A WPF-bound ObservableCollection must be changed on the dispatcher thread, so off-thread
		// callers queue the insert without waiting. With no Application at all, the line is added
		// directly.
		if (d != null && !d.CheckAccess())
			d.BeginInvoke(() => AppendUi(uiLine));
		else
			AppendUi(uiLine);
		WriteEncrypted(level, userMessage);
	}

	private void WriteEncrypted(string level, string message)
	{
		try
		{
			string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
			lock (_gate)
				_writer.AppendLine(line);
		}
		catch
		{
			// Never fail the UI because diagnostics writing failed.
		}
	}

	private void AppendUi(string line)
	{
		// The newest line goes in at index 0, and the oldest are dropped from the end until twelve
		// remain.
		Lines.Insert(0, line);
		while (Lines.Count > 12)
			Lines.RemoveAt(Lines.Count - 1);
	}

	public void Dispose()
	{
		try
		{
			// The end marker is written before the writer is disposed, so it still reaches the
			// file.
			WriteEncrypted("INFO", $"WELRETEC Boost Controller Console session end");
			_writer.Dispose();
		}
		catch
		{
			// ignore shutdown logging failures
		}
	}
}
