/*
 * Sends POST requests over HTTP asynchronously and hands the reply to a callback as text, a
 * JSON-deserialized object, Base64URL-decoded bytes, a number or just the outcome. Each
 * convenience overload builds a populateRequest action that may set the content type and writes
 * the UTF-8 body. All of them end in the StringResult overload that takes that action, which
 * starts the request, polls for completion through the async stub's update loop and enforces
 * RequestTimeOut. The other result shapes wrap its callback and convert the text. All requests
 * share one CookieContainer, and an Auth cookie from a response is copied into it when the jar has
 * none for that address.
 */
using Common.Interfaces;
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;


namespace Common
{
	[IOCBinder(typeof(IIxravoCloudSession), IOCBinderPolicy.SINGLETON)]
	public class IxravoCloudSession : IIxravoCloudSession
	{
		#region Public Fields

		/// <summary>
		/// Assigned to each request, so every request made through this instance sends and collects
		/// cookies in the same jar.
		/// </summary>
		public CookieContainer CookieJar { get; set; }

		#endregion

		#region Properties

		private ILog Logger { get; set; }
		private IAsyncStub Async { get; set; }
		/// <summary>
		/// In milliseconds: StringResult divides it by 1000 and compares it with deltas summed as
		/// seconds, so the default 300000 means 300 seconds.
		/// </summary>
		public int RequestTimeOut { get; set; }

		#endregion


		#region Constructors

		[IOCConstructor]
		public IxravoCloudSession(ILog logger, IAsyncStub asyncStub)
		{
			this.CookieJar = new CookieContainer();
			this.Logger = logger;
			this.Async = asyncStub;
			this.RequestTimeOut = 300000; // 5 minutes
		}

		#endregion


		#region IIxravoCloudSession
		public void JSON<T>(string url, string requestData, Action<T, Exception> responseCallback)
		{
			this.JSON(url, requestData, IxravoCloudSessionMimes.TEXT, responseCallback);
		}

		public void JSON<T>(string url, string requestData, string contentType, Action<T, Exception> responseCallback)
		{
			byte[] bs = Encoding.UTF8.GetBytes(requestData);
			Action<WebRequest, Stream> populateRequest = (webRequest, stream) =>
			{
				webRequest.ContentType = contentType;
				stream.Write(bs, 0, bs.Length);
			};

			this.JSON(url, populateRequest, responseCallback);
		}

		/// <summary>
		/// The callback must not be null; a null one raises ArgumentNullException only once the
		/// reply arrives, not when the request starts. When the request fails before any text is
		/// read, or times out, the text is empty, so the callback gets default(T) with the
		/// empty-text exception rather than the original failure.
		/// </summary>
		public void JSON<T>(string url, Action<WebRequest, Stream> populateRequest, Action<T, Exception> responseCallback)
		{
			this.StringResult(url, populateRequest, (result, exception) => {

					if (responseCallback == null)
						throw new ArgumentNullException("Response callback cannot be null.");

					if (string.IsNullOrEmpty(result))
					{
						responseCallback(default(T), new Exception("Response text is empty"));
						return;
					}

					var serializer = new JavaScriptSerializer();
					T t = default(T);
					try
					{
						t = serializer.Deserialize<T>(result);
					}
					catch(Exception ex)
					{
						// The callback gets default(T) with the deserialization failure.
						this.Logger.Warn("Could not deserialize object of type {0} from string \"{1}\" with exception: {2}", typeof(T), result, ex);
						// A transport exception, if there is one, takes precedence over the
						// deserialization failure.
						exception = exception ?? ex;
					}
					responseCallback(t, exception);
			});
		}

		/// <summary>
		/// This overload sets no content type, so the request keeps the text type that StringResult
		/// assigns first.
		/// </summary>
		public void Bytes(string url, string requestData, Action<byte[], Exception> responseCallback)
		{
			byte[] bs = Encoding.UTF8.GetBytes(requestData);
			Action<WebRequest, Stream> populateRequest = (webRequest, stream) =>
			{
				stream.Write(bs, 0, bs.Length);
			};

			this.Bytes(url, populateRequest, responseCallback);
		}

		public void Bytes(string url, string requestData, string contentType, Action<byte[], Exception> responseCallback)
		{
			byte[] bs = Encoding.UTF8.GetBytes(requestData);
			Action<WebRequest, Stream> populateRequest = (webRequest, stream) =>
			{
				webRequest.ContentType = contentType;
				stream.Write(bs, 0, bs.Length);
			};

			this.Bytes(url, populateRequest, responseCallback);
		}

		/// <summary>
		/// The reply text is expected to be Base64URL. With a null callback, the reply is read and
		/// then dropped.
		/// </summary>
		public void Bytes(string url, Action<WebRequest, Stream> populateRequest, Action<byte[], Exception> responseCallback)
		{
			this.StringResult(url, populateRequest, (result, exception) => 
				{
					if (responseCallback != null)
					{
						// Text that is not Base64URL gives null with the decoding failure.
						byte[] bytes = null;
						try { bytes = result == null ? null : BinaryHelper.Base64URLDecode(result); }
						catch (Exception ex) { exception = exception ?? ex; }
						responseCallback(bytes, exception);
					}
				});
		}

		public void StringResult(string url, string requestData, Action<string, Exception> responseCallback)
		{
			byte[] bs = Encoding.UTF8.GetBytes(requestData);
			Action<WebRequest, Stream> populateRequest = (webRequest, stream) =>
			{
				stream.Write(bs, 0, bs.Length);
			};

			this.StringResult(url, populateRequest, responseCallback);
		}

		public void StringResult(string url, string requestData, string contentType, Action<string, Exception> responseCallback)
		{
			byte[] bs = Encoding.UTF8.GetBytes(requestData);
			Action<WebRequest, Stream> populateRequest = (webRequest, stream) =>
			{
				webRequest.ContentType = contentType;
				stream.Write(bs, 0, bs.Length);
			};

			this.StringResult(url, populateRequest, responseCallback);
		}

		/// <summary>
		/// Core of every other overload: the body is written and the response read on the request's
		/// asynchronous callbacks, while the update loop polls the shared state and delivers the
		/// outcome to responseCallback.
		/// </summary>
		public void StringResult(string url, Action<WebRequest, Stream> populateRequest, Action<string, Exception> responseCallback)
		{
			// A failure here, or while logging, happens before the try block, so it reaches the
			// caller as an exception rather than through the callback.
			var request = (HttpWebRequest)WebRequest.Create(url);
			this.Logger.Diag("Common.Session", "Making web request to {0}", url);

			request.CookieContainer = this.CookieJar;
			request.Method = "POST";
			request.ContentType = IxravoCloudSessionMimes.TEXT;

			// The asynchronous callbacks write these three and the update loop reads them;
			// responseText stays empty unless a response body is read.
			bool requestHasFinished = false;
			string responseText = string.Empty;
			Exception failure = null;

			Action<IAsyncResult> onResponse = null;
			Action<IAsyncResult> onRequestStream = null;

			onResponse = asyncRequest =>
					{
						try
						{
							var webRequest = (HttpWebRequest)asyncRequest.AsyncState;
							var resp = (HttpWebResponse)webRequest.EndGetResponse(asyncRequest);
							using (var responseStream = resp.GetResponseStream())
							{
								using (var reader = new StreamReader(responseStream))
								{
									responseText = reader.ReadToEnd();
									reader.Close();
								}
								if (responseStream != null)
									responseStream.Close();
							}

							// An Auth cookie from the response is copied only when the jar holds
							// none for this address, so an existing one is not replaced.
							if (resp.Cookies.Cast<Cookie>().Any(c => c.Name == "Auth") && this.CookieJar != null)
							{
								if (this.CookieJar.GetCookies(request.RequestUri).Cast<Cookie>().All(c => c.Name != "Auth"))
								{
									this.PutAuthCookieInJar(resp.Cookies);
								}
							}

							this.Logger.Diag("Common.Session", "Response from server {0}", responseText);

							resp.Close();
						}
						catch (Exception ex)
						{
							// A failed request (an HTTP error status or a network error) reaches the
							// callback as its exception. An error status's response is closed, which
							// releases its connection.
							var webException = ex as WebException;
							if (webException != null && webException.Response != null)
								webException.Response.Close();
							failure = ex;
						}
						// Set on both success and failure so the loop stops waiting either way.
						requestHasFinished = true;
					};

			onRequestStream = asyncRequest =>
					{
						var webRequest = (HttpWebRequest) asyncRequest.AsyncState;
						try
						{
							var stream = webRequest.EndGetRequestStream(asyncRequest);
							populateRequest(webRequest, stream);
							stream.Close();
							// Invoke turns the Action into the AsyncCallback that the Begin
							// methods expect; the response is requested only after the body stream
							// is closed.
							webRequest.BeginGetResponse(onResponse.Invoke, webRequest);
						}
						catch (Exception ex)
						{
							// Aborting releases the request stream and the connection.
							webRequest.Abort();
							failure = ex;
							requestHasFinished = true;
						}
					};



			try
			{
				// Both callbacks are assigned before this call, so onRequestStream can reach
				// onResponse whenever it runs.
				request.BeginGetRequestStream(onRequestStream.Invoke, request);

				float elapsedTime = 0;

				// The function returns true while the request is pending and false once it has
				// finished or timed out; the loop's delta is added up and compared as seconds.
				this.Async.UpdateLoop(delta =>
					{
						float seconds = this.RequestTimeOut / 1000f;
						bool isActive = true;

						// Response has been received.
						if (requestHasFinished == true)
						{
							isActive = false;
							if(responseCallback != null)
							{
								responseCallback(responseText, failure);
								// Cleared so the result is delivered once and the timeout check
								// below cannot fire after it.
								responseCallback = null;
							}
						}

						elapsedTime += delta;
						// With the default 300000, the request times out once the summed deltas
						// exceed 300.
						if (elapsedTime > seconds && responseCallback != null)
						{
							isActive = false;
							// On timeout the request is aborted, and the callback gets empty text
							// with an exception.
							request.Abort();
							responseCallback(string.Empty, new Exception("Login response timeout"));
						}

						return isActive;
					});
			}
			catch (Exception ex)
			{
				// This covers starting the request and the loop; failures inside the asynchronous
				// callbacks are passed on by the loop above.
				if(responseCallback != null)
					responseCallback(string.Empty, ex);
			}
		}



		public void NumberResult(string url, string requestData, Action<long, Exception> responseCallback)
		{
			NumberResult(url, requestData, IxravoCloudSessionMimes.TEXT, responseCallback);
		}

		public void NumberResult(string url, string requestData, string contentType, Action<long, Exception> responseCallback)
		{
			byte[] dat = Encoding.UTF8.GetBytes(requestData);
			NumberResult(url,(webRequest, stream) =>
			{
				webRequest.ContentType = contentType;
				stream.Write(dat, 0, dat.Length);
			}, responseCallback);
		}

		public void NumberResult(string url, Action<WebRequest, Stream> populateRequest, Action<long, Exception> responseCallback)
		{
			StringResult(url, populateRequest, (result, exception) =>
			{
				if (result != null && responseCallback != null)
				{
					long ret = 0;
					// Text that does not parse, including empty text after a timeout, yields 0 with
					// the transport exception, or else with the parse failure.
					try { ret = Convert.ToInt64(result); }
					catch (Exception ex) { ret = 0; exception = exception ?? ex; }
					
					responseCallback(ret, exception);
				}
			});
		}

		public void SendOnly(string url, string requestData, Action<Exception> responseCallback)
		{
			SendOnly(url, requestData, IxravoCloudSessionMimes.TEXT, responseCallback);
		}

		public void SendOnly(string url, string requestData, string contentType, Action<Exception> responseCallback)
		{
			byte[] dat = Encoding.UTF8.GetBytes(requestData);
			SendOnly(url, (webRequest, stream) =>
			{
				webRequest.ContentType = contentType;
				stream.Write(dat, 0, dat.Length);
			}, responseCallback);
		}

		/// <summary>
		/// Only the outcome is reported: the callback gets null on success and the failure or
		/// timeout exception otherwise.
		/// </summary>
		public void SendOnly(string url, Action<WebRequest, Stream> populateRequest, Action<Exception> responseCallback)
		{
			StringResult(url, populateRequest, (result, exception) =>
			{
				if (responseCallback != null)
					responseCallback(exception);
			});
		}

		#endregion


		#region Private Helper Methods

		/// <summary>
		/// Adds only the first Auth cookie in the collection, and nothing if the collection has
		/// none.
		/// </summary>
		private void PutAuthCookieInJar(System.Collections.IEnumerable cookieCollection)
		{
			var authCookie = cookieCollection.Cast<Cookie>().Where(c => c.Name == "Auth").FirstOrDefault();
			if(authCookie != null && this.CookieJar != null)
			{
				this.CookieJar.Add(authCookie);
			}
		}

		#endregion
	}
}
