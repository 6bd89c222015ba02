/*
 * Holds the HTTP error type and a header collection. HttpException maps each failure status to an
 * error kind once, at construction. It keeps the status in the base Data dictionary under
 * StatusKey and the response in a field. HttpHeaders stores each case-insensitive header name with
 * a list of values. Its indexer replaces the values and AddHeader appends to them, and each change
 * calls a virtual hook that subclasses can override. ContainsToken is a static helper that checks
 * header text for a whole token.
 */
using System;
using System.Text;
using System.Net;
using System.Collections.Generic;

namespace Rebex.Net
{
	[Serializable]
	internal class HttpException : ErrorDetail
	{
		internal HttpException(String message, HttpExceptionStatus status) : this(message, status, null, null) { }
		internal HttpException(String message, HttpExceptionStatus status, HttpClientResponse response) : this(message, status, response, default(System.Exception)) { }
		internal HttpException(String message, HttpExceptionStatus status, System.Exception innerException) : this(message, status, null, innerException) { }
		/// <summary>
		/// All shorter constructors funnel here, so Status and Kind are always set from the same
		/// status value.
		/// </summary>
		internal HttpException(String message, HttpExceptionStatus status, HttpClientResponse response, System.Exception innerException) : base(message, innerException)
		{
			Status = status;
			m_response = response;
			Kind = GetErrorKind(status);
		}

		/// <summary>
		/// Statuses with no case of their own, including any value outside the enum, fall back to
		/// Unknown.
		/// </summary>
		private static ErrorKind GetErrorKind(HttpExceptionStatus status)
		{
			switch (status) {
				case HttpExceptionStatus.ReceiveFailure:
				case HttpExceptionStatus.SendFailure:
					return ErrorKind.IO;
				case HttpExceptionStatus.RequestCanceled:
					return ErrorKind.Cancelled;
				case HttpExceptionStatus.ProtocolError:
					return ErrorKind.Protocol;
				case HttpExceptionStatus.ConnectionClosed:
					return ErrorKind.EndOfStream;
				case HttpExceptionStatus.ServerProtocolViolation:
					return ErrorKind.ServerProtocol;
				case HttpExceptionStatus.Timeout:
					return ErrorKind.Timeout;
				case HttpExceptionStatus.UnknownError:
					return ErrorKind.Unknown;
				default:
					return ErrorKind.Unknown;
			}
		}

		public HttpException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Reads the status back from Data. A missing entry or a value of another type yields
		/// UnknownError instead of a cast failure.
		/// </summary>
		public new HttpExceptionStatus Status { get { var v = Data[StatusKey]; return (v is HttpExceptionStatus) ? (HttpExceptionStatus) v : HttpExceptionStatus.UnknownError; } private set { Data[StatusKey] = value; } }

		public new HttpClientResponse Response { get { return m_response; } }

		/// <summary>
		/// The response is excluded from serialization, and the serialization constructor never
		/// sets it, so a deserialized exception reports a null Response.
		/// </summary>
		[NonSerialized]
		readonly HttpClientResponse m_response;

		internal const String StatusKey = "HttpStatus";
	}


	internal class HttpHeaders
	{
		public const string AcceptEncoding = "Accept-Encoding";
		public const string Authorization = "Authorization";
		public const string Basic = "Basic";
		public const string Digest = "Digest";
		public const string Connection = "Connection";
		public const string ContentLength = "Content-Length";
		public const string ContentType = "Content-Type";
		public const string Expect = "Expect";
		public const string Host = "Host";
		public const string Location = "Location";
		public const string TransferEncoding = "Transfer-Encoding";
		public const string UserAgent = "User-Agent";
		public const string Cookie = "Cookie";
		public const string SetCookie = "Set-Cookie";
		public const string SetCookie2 = "Set-Cookie2";

		public const string Close = "close";
		public const string Chunked = "chunked";
		public const string KeepAlive = "keep-alive";

		readonly Dictionary<String, List<String>> _headers;

		public HttpHeaders()
		{
			// Names compare ordinally without case, so "content-type" and "Content-Type" share one
			// entry.
			_headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Calls the action once per value, so a header added several times produces several
		/// name/value pairs.
		/// </summary>
		public void ForEachHeader(Action<String, String> action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));
			foreach (var header in _headers) {
				foreach (var value in header.Value) {
					action(header.Key, value);
				}
			}
		}

		public IList<String> GetHeaderValues(String name)
		{
			// Returns the stored list itself when the header exists, otherwise an empty array.
			if (_headers.TryGetValue(name, out var values))
				return values;
			return Array.Empty<string>();
		}

		public String this[String name]
		{
			get
			{
				// A header with several values yields only its first.
				if (_headers.TryGetValue(name, out var values))
					return values[0];
				return null;
			}
			// Assigning replaces every existing value with a single one, and null removes the
			// header. OnHeaderSet runs in both cases, receiving the null on removal.
			set
			{
				if (value != null) {
					var l = new List<string>();
					l.Add(value);
					_headers[name] = l;
				} else {
					_headers.Remove(name);
				}
				OnHeaderSet(name, value);
			}
		}

		public void AddHeader(String name, String value)
		{
			// A null value is ignored without calling OnHeaderAdded.
			if (value == null)
				return;
			if (!_headers.TryGetValue(name, out var list)) {
				list = new List<string>();
				_headers.Add(name, list);
			}
			list.Add(value);
			OnHeaderAdded(name, value);
		}

		public void ClearHeaders()
		{
			_headers.Clear();
			OnHeadersCleared();
		}

		protected virtual void OnHeaderAdded(String name, String value) { }
		protected virtual void OnHeaderSet(String name, String value) { }
		protected virtual void OnHeadersCleared() { }

		/// <summary>
		/// Reports whether value occurs as a whole token. Each side must touch the string edge,
		/// whitespace or one of the delimiters. For "keep-alive, close" with ',' as a delimiter,
		/// "close" matches at index 12 because a space comes before it and the string ends after
		/// it.
		/// </summary>
		public static Boolean ContainsToken(String str, String value, StringComparison stringComparison, params char[] delimiter)
		{
			if (str == null)
				throw new ArgumentNullException(nameof(str), "String cannot be null.");
			if (value == null)
				throw new ArgumentNullException(nameof(value), "String cannot be null.");

			delimiter = delimiter ?? new char[0];
			var startIndex = 0;
			while (startIndex < str.Length) {
				var i = str.IndexOf(value, startIndex, stringComparison);
				if (i < 0)
					return false;
				var wsd = false;
				if (i > 0) {
					wsd = Char.IsWhiteSpace(str[i - 1]);
					if (!wsd) {
						foreach (var ch in delimiter) {
							if (ch == str[i - 1]) {
								wsd = true;
								break;
							}
						}
					}
				}
				if (i == 0 || wsd) {
					var ei = i + value.Length;
					if (ei >= str.Length || Char.IsWhiteSpace(str[ei])) {
						return true;
					} else {
						foreach (var ch in delimiter) {
							if (str[ei] == ch)
								return true;
						}
					}
				}
				// On a partial match such as "close" inside "closed", the search resumes one
				// character later rather than giving up.
				startIndex = i + 1;
			}
			return false;
		}

		internal static readonly Version Http10 = new Version(1, 0);
		internal static readonly Version Http11 = new Version(1, 1);
	}
}
