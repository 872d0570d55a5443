/*
 * Builds JSON request bodies for a web service, sends them with ksWebRequest and gives the parsed
 * response or an error string to a callback. The public request methods are iterators to run as
 * coroutines. Each yields AsyncRequest, which yields the request until it completes and then calls
 * HandleWWWResponse. Launch and terminate only log the outcome through LogResponse, while the two
 * list methods turn the response into ksRoomInfo entries through ParseServerInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	
	static class WebServerAPI {
		private const string LOG_CHANNEL = "VALSANO.Reactor.Client.WebServerAPI";

		/// <summary>
		/// A transport or parse error is logged first; otherwise a msg field is logged as info and
		/// an err field as an error, and a response with neither logs nothing.
		/// </summary>
		public static void LogResponse(ksJSON response, string error) {
			if (error != null) {
				ksLog.Error(LOG_CHANNEL, error);
			} else {
				string value = null;
				if (response.GetField("msg", ref value)) {
					ksLog.Info(value);
				} else if (response.GetField("err", ref value)) {
					ksLog.Error(LOG_CHANNEL, value);
				}
			}
		}
		
		public delegate void RequestCallback(ksJSON response, string error);
		public static IEnumerator LaunchServer(string url, string serviceId, string accountId, string imageName, string imageVersion, string email, string password) {
			ksJSON request = new ksJSON();
			request["serviceId"] = serviceId;
			request["accountId"] = accountId;
			request["email"] = email;
			request["password"] = password;
			request["imageName"] = imageName;
			request["imageVersion"] = imageVersion;
			yield return AsyncRequest(request, url + "/api/v1/launchServer", LogResponse);
		}

		public static IEnumerator TerminateServer(string url, string serviceId, string email, string password, string instanceId) {
			ksJSON request = new ksJSON();
			request["serviceId"] = serviceId;
			request["email"] = email;
			request["password"] = password;
			request["instanceId"] = instanceId;
			yield return AsyncRequest(request, url + "/api/v1/terminateServer", LogResponse);
		}
		
		public static IEnumerator GetServerList(string url, string serviceId, string accountId, string imageName, string imageVersion, ksService.RoomListCallback callback) {
			// With no callback, the method ends before any request is sent.
			if (callback == null) { yield break; }
			ksJSON request = new ksJSON();
			request["serviceId"] = serviceId;
			request["accountId"] = accountId;
			request["imageName"] = imageName;
			request["imageVersion"] = imageVersion;
			yield return AsyncRequest(request, url + "/api/v1/getServers", delegate(ksJSON response, string error) {
				List<ksRoomInfo> serverList = null;
				// The callback gets null on a transport or server error, and otherwise a list that
				// may be empty.
				if (error != null) {
					ksLog.Error(error);
				} else if (response != null && response.HasField("err")) {
					ksLog.Error((string)response["err"]);
				} else {
					serverList = new List<ksRoomInfo>();
					if (response != null && response.IsArray) {
						foreach(ksJSON serverInfo in response.Array) {
							serverList.Add(ParseServerInfo(serverInfo));
						}
					}
				}

				if (callback != null) {
					callback(serverList);
				}
			});
		}

		public static IEnumerator GetServers(string url, string binding, ksService.RoomListCallback callback) {
			if (callback == null) { yield break; }
			ksJSON request = new ksJSON();
			// The binding needs exactly three dot-separated parts: "a.b.c" sends accountId a,
			// projectId b and imageId c, while "a.b" logs an error and never calls the callback.
			string[] parsed = binding.Split('.');
			if (parsed.Length != 3) {
				ksLog.Error("Invalid image binding.  Use the publish menu to bind this client to a published image.");
				yield break;
			}
			request["accountId"] = parsed[0];
			request["projectId"] = parsed[1];
			request["imageId"] = parsed[2];
			yield return AsyncRequest(request, url + "/v1/getRoomInfo", delegate(ksJSON response, string error) {
				List<ksRoomInfo> serverList = new List<ksRoomInfo>();

				// A transport error comes with a null response, so it is logged as an invalid
				// response. The callback always gets a list, empty on any failure.
				if (response == null || (!response.HasField("msg") && !response.HasField("err"))) {
					ksLog.Error("Invalid response.");
				} else if (response.GetField("err", ref error)) {
					ksLog.Error(error);
				} else {
					ksJSON serverInfoList = response["msg"];
					if (serverInfoList.IsArray) {
						foreach(ksJSON serverInfo in serverInfoList.Array) {
							serverList.Add(ParseServerInfo(serverInfo));
						}
					}
				}
				
				if (callback != null) {
					callback(serverList);
				}
			});
		}
		
		public static IEnumerator AsyncRequest(ksJSON request, string url, RequestCallback requestCallback) {
			ksWebRequest www = new ksWebRequest(url, request, null);
			// Yielding the request on each pass lets the coroutine runner wait across frames until
			// the request is done.
			while(!www.IsDone) {
				yield return www;
			}
			HandleWWWResponse(www, requestCallback);
		}
		
		public static void SyncRequest(ksJSON request, string url, RequestCallback requestCallback) {
			ksWebRequest www = new ksWebRequest(url, request, null);
			// Blocks the calling thread in a loop until the request completes.
			while(!www.IsDone) {}
			HandleWWWResponse(www, requestCallback);
		}
		
		private static void HandleWWWResponse(ksWebRequest www, RequestCallback requestCallback) {
			if (requestCallback != null) {
				ksJSON response = null;
				string error = null;
				// A transport error skips parsing; a parse exception is logged with the raw
				// response and becomes a generic error with a null response.
				if (!string.IsNullOrEmpty(www.Error)) {
					error = www.Error;
				} else {
					try {
						response = www.JSONResponse;
					 }
					 catch (Exception ex) {
						ksLog.Error(LOG_CHANNEL, "Unable to parse JSON response: " + www.Response, ex);
						error = "Error parsing response.";
						response = null;
					}
				}
				requestCallback(response, error);
			}
		}
		
		public static ksRoomInfo ParseServerInfo(ksJSON jsonRoomInfo) {
			ksRoomInfo roomInfo = new ksRoomInfo();
			roomInfo.Id = (uint)jsonRoomInfo.GetField("id", (ksJSON)0);
			roomInfo.Scene = (string)jsonRoomInfo.GetField("scene", (ksJSON)"");
			roomInfo.Type = (string)jsonRoomInfo.GetField("room", (ksJSON)"");
			// A missing ip or port keeps the ksRoomInfo defaults, and a missing id, scene or room
			// becomes 0 or empty. The port is cast from int to ushort, so 70000 becomes 4464.
			roomInfo.Host = (string)jsonRoomInfo.GetField("ip", (ksJSON)roomInfo.Host);
			roomInfo.Port = (ushort)jsonRoomInfo.GetField("port", (ksJSON)(int)roomInfo.Port).Int;
			return roomInfo;
		}
	}
}
