/*
 * Callback-based web request session whose CookieContainer and RequestTimeOut are set once on the
 * session rather than per call. Each result kind has three overloads: raw bytes, JSON read into T,
 * no response body, a long, or a string. One overload takes a callback that fills the WebRequest
 * and its request Stream, one takes request data, and one also takes a content type. Each call
 * reports its outcome through a callback that includes an Exception argument.
 */
using System;
using System.Net;
using System.IO;

namespace Common.Interfaces {
    public interface IIxravoCloudSession {
        CookieContainer CookieJar { get; set; }
        int RequestTimeOut { get; set; }

        /// <summary>
        /// The populateRequest form lets the caller set request properties and write the body
        /// stream directly, instead of passing a string.
        /// </summary>
        void Bytes(string url, Action<WebRequest, Stream> populateRequest, Action<byte[], Exception> responseCallback);
        void Bytes(string url, string requestData, Action<byte[], Exception> responseCallback);
        void Bytes(string url, string requestData, string contentType, Action<byte[], Exception> responseCallback);
        
        void JSON<T>(string url, Action<WebRequest, Stream> populateRequest, Action<T, Exception> responseCallback);
        void JSON<T>(string url, string requestData, Action<T, Exception> responseCallback);
        void JSON<T>(string url, string requestData, string contentType, Action<T, Exception> responseCallback);
        
        void SendOnly(string url, Action<WebRequest, Stream> populateRequest, Action<Exception> responseCallback);
        void SendOnly(string url, string requestData, Action<Exception> responseCallback);
        void SendOnly(string url, string requestData, string contentType, Action<Exception> responseCallback);

        void NumberResult(string url, Action<WebRequest, Stream> populateRequest, Action<long, Exception> responseCallback);
        void NumberResult(string url, string requestData, Action<long, Exception> responseCallback);
        void NumberResult(string url, string requestData, string contentType, Action<long, Exception> responseCallback);

        void StringResult(string url, Action<WebRequest, Stream> populateRequest, Action<string, Exception> responseCallback);
        void StringResult(string url, string requestData, Action<string, Exception> responseCallback);
        void StringResult(string url, string requestData, string contentType, Action<string, Exception> responseCallback);
    
    }
}
