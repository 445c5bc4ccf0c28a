using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Tallelor.Spark.DataTransferObjects;

namespace Tallelor.Spark.Client
{
    /// <summary>
    /// Class that contains convenience methods to interact with the Spark REST API. 
    /// Once this class is referenced, calling its methods is all that is required.
    /// You can call <see cref="RestClient.Get{T}(string, AuthorizationDTO, object, CancellationToken)"/>, <see cref="RestClient.Post(string, AuthorizationDTO, object, CancellationToken)"/>, 
    /// <see cref="RestClient.Put(string, AuthorizationDTO, object, CancellationToken)"/>, or <see cref="RestClient.Delete(string, AuthorizationDTO, object, CancellationToken)"/> to interact with any 
    /// Spark controller endpoint. 
    /// Request bodies are serialized to JSON. No serialization is required by the caller.
    /// </summary>
    public class RestClient
    {
        /// <summary>
        /// Gets the specified URL.
        /// </summary>
        /// <typeparam name="T">The Type of object to be returned</typeparam>
        /// <param name="url">The URL.</param>
        /// <param name="authDTO">The authentication data transfer object.</param>
        /// <param name="transmitObject">The object to transmit.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        public static T Get<T>(string url, AuthorizationDTO authDTO, object transmitObject = null, CancellationToken token = default)
            where T : class
        {
            return Execute<T>(HttpMethod.Get, url, authDTO, transmitObject, token);
        }

        /// <summary>
        /// Deletes the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="authDTO">The authentication data transfer object.</param>
        /// <param name="transmitObject">The object to transmit.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        public static string Delete(string url, AuthorizationDTO authDTO, object transmitObject = null, CancellationToken token = default)
        {
            return Execute<string>(HttpMethod.Delete, url, authDTO, transmitObject, token);
        }

        /// <summary>
        /// Posts the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="authDTO">The authentication data transfer object.</param>
        /// <param name="transmitObject">The object to transmit.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        public static string Post(string url, AuthorizationDTO authDTO, object transmitObject = null, CancellationToken token = default)
        {
            return Execute<string>(HttpMethod.Post, url, authDTO, transmitObject, token);
        }

        /// <summary>
        /// Puts the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="authDTO">The authentication data transfer object.</param>
        /// <param name="transmitObject">The object to transmit.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        public static string Put(string url, AuthorizationDTO authDTO, object transmitObject, CancellationToken token = default)
        {
            return Execute<string>(HttpMethod.Put, url, authDTO, transmitObject, token);
        }

        /// <summary>
        /// Executes the specified method.
        /// </summary>
        /// <typeparam name="T">Type of object returned</typeparam>
        /// <param name="method">The method.</param>
        /// <param name="url">The URL.</param>
        /// <param name="authDTO">The authentication data transfer object.</param>
        /// <param name="transmitObject">The object to transmit.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        public static T Execute<T>(HttpMethod method, string url, AuthorizationDTO authDTO, object transmitObject, CancellationToken token = default)
            where T : class
        {
            // Each call creates its own HttpClient, so no headers or state carry over between
            // requests. Both are disposed on return, which closes the call's connection.
            using var client = new HttpClient();
            using var msg = new HttpRequestMessage(method, url);

            // With a null authDTO the request carries no Authorization header.
            if (authDTO != null)
            {
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authDTO.Token);
            }

            string jsonString = string.Empty;

            // A null transmitObject sends no body, and this holds for Put as well.
            if (transmitObject != null)
            {
                // A Stream is assumed to contain JSON that is already serialized. Its bytes are
                // sent as UTF-8 text and are not serialized again.
                if(transmitObject is Stream)
                {
                    // A MemoryStream is read in full through ToArray whatever its Position. Any
                    // other stream is copied from its current position onward.
                    var memoryStream = transmitObject as MemoryStream;
                    if (memoryStream == null)
                    {
                        memoryStream = new MemoryStream();
                        ((Stream)transmitObject).CopyTo(memoryStream);
                    }
                    var bytes = memoryStream.ToArray();
                    jsonString = Encoding.UTF8.GetString(bytes);
                }
                else
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        var ser = new DataContractJsonSerializer(transmitObject.GetType());
                        ser.WriteObject(memoryStream, transmitObject);
                        // GetBuffer can return a buffer larger than the data, so only Length bytes
                        // are decoded. Convert.ToInt32 throws if Length is above int.MaxValue.
                        jsonString = Encoding.UTF8.GetString(memoryStream.GetBuffer(), 0, Convert.ToInt32(memoryStream.Length));
                    }
                }

                msg.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");
            }

            // The response is disposed when this method returns. For that reason every branch
            // reads the body fully before returning.
            using var response = client.Send(msg, token);
            // An error status throws HttpRequestException with its StatusCode, so callers can
            // refresh the token or log out rather than read an error reply as a DTO.
            response.EnsureSuccessStatusCode();

            // For T of string, the raw response body is returned as text. This is how Delete, Post
            // and Put return what the server sent.
            if (typeof(string).IsAssignableFrom(typeof(T)))
            {
                var reader = new StreamReader(response.Content.ReadAsStream(token));
                return reader.ReadToEnd() as T;
            }
            else if (typeof(Stream).IsAssignableFrom(typeof(T)))
            {
                // The body is copied into a new MemoryStream so it stays usable after the response
                // is disposed. Position is left at the end, so callers must rewind before reading.
                var stream = new MemoryStream();
                response.Content.ReadAsStream(token).CopyTo(stream);
                return stream as T;
            }

            var readerObj = new StreamReader(response.Content.ReadAsStream(token));
            // Every other T is read as JSON with DataContractJsonSerializer, so T needs a data
            // contract that matches the server's JSON.
            return DeserializeJSON<T>(readerObj.ReadToEnd());
        }

        /// <summary>
        /// Deserializes the JSON.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        private static T DeserializeJSON<T>(string result)
        {
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(result)))
            {
                // A body that does not parse as JSON for T throws a SerializationException here.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                var deserializedObject = ser.ReadObject(memoryStream);
                return (T)deserializedObject;
            }
        }
    }
}
