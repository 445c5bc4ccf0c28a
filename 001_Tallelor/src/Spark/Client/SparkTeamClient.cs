/*
 * Wraps the team endpoints of the Spark service: teams, subscriptions and billing links, members,
 * artifacts, containers and devices. Most methods build a path with GetUrl, turn it into a string,
 * and send it through RestClient with CurrentAuthorization or through the inherited Get, Put, Post
 * and Delete helpers. Artifact and container file bytes skip the REST API and go straight to Azure
 * Blob Storage, using token URIs that the service returns. Publishing a container takes two calls
 * in order: CreateContainerData reads release JSON files and builds the path-to-release index with
 * sizes and MD5 hashes, then UploadContainer registers the container, uploads its files and marks
 * it uploaded, deleting it on the server if any step fails.
 */
using Tallelor.ServiceFramework;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;
using Tallelor.Utility;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace Tallelor.Spark.Client
{
	public class SparkTeamClient : SparkAccountClient
	{
		/// <summary>
		/// Built once when the type is initialized; the protected constructor keeps outside code
		/// from creating more, so callers use SharedSparkClient.
		/// </summary>
		private static readonly SparkTeamClient sharedClient = new SparkTeamClient();

		public static SparkTeamClient SharedSparkClient
		{
			get { return sharedClient; }
		}

		/// <summary>
		/// Selects the Teams endpoint type in the base class for every request this instance
		/// builds.
		/// </summary>
		protected SparkTeamClient()
			: base(SparkEndPointType.Teams)
		{
		}

		#region CRUD

		/// <summary>
		/// Sends a PUT to /Teams with a DTO that carries only the team name and returns the TeamDTO
		/// the server sends back.
		/// </summary>
		public TeamDTO CreateTeam(string teamName)
		{
			TeamDTO teamDTO = new TeamDTO();
			teamDTO.TeamName = teamName;
			var builder = GetUrl("/Teams");
			var url = builder.ToString();
			return RestClient.Execute<TeamDTO>(HttpMethod.Put, url, CurrentAuthorization, teamDTO);
		}

		public TeamDTOCollection GetTeams()
		{
			var builder = GetUrl("/Teams");
			var url = builder.ToString();
			return RestClient.Get<TeamDTOCollection>(url, CurrentAuthorization);
		}

		internal TeamDTO GetTeam(Guid teamID)
		{
			var builder = GetUrl("/Teams/" + teamID);
			var url = builder.ToString();
			return RestClient.Get<TeamDTO>(url, CurrentAuthorization);
		}

		/// <summary>
		/// Returns the raw response string of the DELETE, not a parsed DTO.
		/// </summary>
		public string DeleteTeam(Guid teamID)
		{
			var builder = GetUrl("/Teams/" + teamID);
			var url = builder.ToString();
			return RestClient.Delete(url, CurrentAuthorization);
		}
		#endregion CRUD

		#region Subscriptions
		/// <summary>
		/// The flag is interpolated into the path, so bool.ToString produces
		/// ".../SubscriptionTiers/True" or ".../False".
		/// </summary>
		public SubscriptionTierDTOCollection GetSubscriptionTiers(bool active = true)
		{
			var builder = GetUrl($"/Teams/SubscriptionTiers/{active}");
			var url = builder.ToString();
			return RestClient.Get<SubscriptionTierDTOCollection>(url, CurrentAuthorization);
		}
		public SubscriptionDTOCollection GetTeamSubscriptions(string teamID, bool active = true)
		{
			var builder = GetUrl($"/Teams/{teamID}/Subscriptions/{active}");
			var url = builder.ToString();
			return RestClient.Get<SubscriptionDTOCollection>(url, CurrentAuthorization);
		}
		/// <summary>
		/// The change is requested with a GET, and both the team and the price ID travel in the
		/// path.
		/// </summary>
		public SubscriptionDTO ChangeTeamSubscription(string teamID, string priceID)
		{
			var builder = GetUrl("/Teams/" + teamID + "/ChangeSubscription/" + priceID);
			var url = builder.ToString();
			return RestClient.Get<SubscriptionDTO>(url, CurrentAuthorization);
		}
		public string CreateBillingPortal(string teamID)
		{
			var builder = GetUrl("/Teams/" + teamID + "/BillingPortal");
			var url = builder.ToString();
			// Every backslash is removed from the returned string, so an escaped value such as
			// "a\/b" comes back as "a/b".
			return RestClient.Get<string>(url, CurrentAuthorization).Replace("\\","");
		}

		public string CreateCheckoutPortal(string teamID, string priceID)
		{
			var builder = GetUrl("/Teams/" + teamID + "/CheckoutPortal/" + priceID);
			var url = builder.ToString();
			return RestClient.Get<string>(url, CurrentAuthorization).Replace("\\", "");
		}
		public string InvalidateCheckout(string teamID)
		{
			var builder = GetUrl("/Teams/" + teamID + "/CancelCheckout");
			var url = builder.ToString();
			// Unlike the two portal methods, this returns the response without removing
			// backslashes.
			return RestClient.Get<string>(url, CurrentAuthorization);
		}
		#endregion

		#region Members
		/// <summary>
		/// The team ID goes only in the path, and the body DTO carries only the email address.
		/// </summary>
		public TeamDTO InviteTeamMember(Guid teamID, string emailAddress)
		{
			TeamDTO teamDTO = new TeamDTO();
			teamDTO.MemberEmailAddress = emailAddress;
			var builder = GetUrl("/Teams/" + teamID + "/Members");
			var url = builder.ToString();
			return RestClient.Execute<TeamDTO>(HttpMethod.Put, url, CurrentAuthorization, teamDTO);
		}

		public TeamDTOCollection GetTeamMembers(Guid teamID)
		{
			var builder = GetUrl("/Teams/" + teamID + "/Members");
			var url = builder.ToString();
			return RestClient.Get<TeamDTOCollection>(url, CurrentAuthorization);
		}

		/// <summary>
		/// Uses the same path as InviteTeamMember, so only the DELETE verb and the body, which also
		/// holds the team ID, tell the two requests apart.
		/// </summary>
		public string RevokeTeamMember(Guid teamID, string emailAddress)
		{
			TeamDTO teamDTO = new TeamDTO();
			teamDTO.TeamID = teamID;
			teamDTO.MemberEmailAddress = emailAddress;
			var builder = GetUrl("/Teams/" + teamID + "/Members");
			var url = builder.ToString();
			return RestClient.Delete(url, CurrentAuthorization, teamDTO);
		}
		#endregion Members

		#region Artifacts
		/// <summary>
		/// The group is placed in the path and the name in the query string; ParseQueryString keeps
		/// any query the builder already has, and its ToString URL-encodes the value. A null name
		/// throws NullReferenceException at name.ToString().
		/// </summary>
		public ArtifactDTOCollection GetArtifacts(Guid teamID, string name, string group)
		{
			var builder = GetUrl($"/Teams/{teamID}/Artifacts/{group}/");
			var querystring = HttpUtility.ParseQueryString(builder.Query);
			querystring.Add("name", name.ToString());
			builder.Query = querystring.ToString();
			var url = builder.ToString();
			return RestClient.Get<ArtifactDTOCollection>(url, CurrentAuthorization);
		}

		/// <summary>
		/// Upload and download token requests share the path and the POST body and differ only in
		/// the type query value.
		/// </summary>
		public ArtifactDTOCollection GetArtifactUploadTokens(Guid teamID, ArtifactDTOCollection tokenRequestList)
		{
			var builder = GetUrl("/Teams/" + teamID + "/Artifacts/");
			var querystring = HttpUtility.ParseQueryString(builder.Query);
			querystring.Add("type", "upload");
			builder.Query = querystring.ToString();
			var url = builder.ToString();
			return RestClient.Execute<ArtifactDTOCollection>(HttpMethod.Post, url, CurrentAuthorization, tokenRequestList);
		}

		public ArtifactDTOCollection GetArtifactDownloadTokens(Guid teamID, ArtifactDTOCollection tokenRequestList)
		{
			var builder = GetUrl("/Teams/" + teamID + "/Artifacts/");
			var querystring = HttpUtility.ParseQueryString(builder.Query);
			querystring.Add("type", "download");
			builder.Query = querystring.ToString();
			var url = builder.ToString();
			return RestClient.Execute<ArtifactDTOCollection>(HttpMethod.Post, url, CurrentAuthorization, tokenRequestList);
		}

		/// <summary>
		/// The token is used as the whole blob URI and no credential is passed, so access rests on
		/// what that URI grants.
		/// </summary>
		public void UploadDTO(ArtifactDTO artifactDTO, Stream stream)
		{
			BlobClient blobClient = new BlobClient(new Uri(artifactDTO.ArtifactToken));
			var blobMetadata = new Dictionary<string, string>();
			blobMetadata["ArtifactGroup"] = artifactDTO.ArtifactGroup;
			blobMetadata["ArtifactName"] = artifactDTO.ArtifactName;
			blobMetadata["ArtifactCreator"] = artifactDTO.ArtifactCreator;

			// Uploads with overwrite set to true, then sets the metadata in a second call, so a
			// failure there leaves the blob written without the artifact metadata.
			blobClient.Upload(stream, true);
			blobClient.SetMetadata(blobMetadata);
		}

		/// <summary>
		/// Writes the blob's content into the caller's stream; the stream is neither rewound nor
		/// closed here.
		/// </summary>
		public void DownloadDTO(ArtifactDTO artifactDTO, Stream stream)
		{
			BlobClient blobClient = new BlobClient(new Uri(artifactDTO.ArtifactToken));
			blobClient.DownloadTo(stream);
		}

		/// <summary>
		/// Builds the same URL as GetArtifacts and sends it as a DELETE.
		/// </summary>
		public string DeleteArtifact(Guid teamID, string name, string group)
		{
			var builder = GetUrl($"/Teams/{teamID}/Artifacts/{group}/");
			var querystring = HttpUtility.ParseQueryString(builder.Query);
			querystring.Add("name", name.ToString());
			builder.Query = querystring.ToString();
			var url = builder.ToString();
			return RestClient.Delete(url, CurrentAuthorization);
		}

		#endregion Artifacts

		#region Containers
		/// <summary>
		/// An empty teamId becomes the all-zero Guid string; channelName and count go into the
		/// query as typed.
		/// </summary>
		public ContainerSearchResultsDTO GetTeamContainers(string teamId = "", string channelName = "", int count = 0)
		{
			if (teamId == "")
				teamId = Guid.Empty.ToString();
			string searchUrl = GetUrl($"/Teams/{teamId}/Containers/?channelName={channelName}&count={count}").ToString();
			return Get<ContainerSearchResultsDTO>(searchUrl);
		}

		/// <summary>
		/// The container gets a new random ID, expires three months after local now, and starts on
		/// the development track; each release file then adds its items, and the first release
		/// supplies the container's name, version and notes.
		/// </summary>
		internal ContainerDTO CreateContainerData(string rootFolder, string[] releaseFiles, string overrideVersion)
		{
			// Create container from release files
			ContainerDTO container = new ContainerDTO
			{
				LocalPath = rootFolder,
				ReleaseItems = new ReleaseDTOCollection(),
				ContainerID = Guid.NewGuid(),
				ExpirationDate = DateTime.Now.AddMonths(3),
				TrackType = SparkTrackType.Development,
				ContainerType = SparkContainerType.CustomerSoftware
			};

			foreach (string file in releaseFiles)
				AddReleaseFileToContainer(rootFolder, container, file, overrideVersion);
			// First throws InvalidOperationException when releaseFiles is empty, because no
			// release was added.
			var r = container.ReleaseItems.First();
			container.ContainerName = r.ContainerName;
			container.ContainerVersion = r.ContainerVersion;
			container.ReleaseNotes = r.ReleaseNotes;
			container.ContainerVersion = r.ContainerVersion;
			return container;
		}

		/// <summary>
		/// Every file is read fully into memory before the container is registered, so a missing or
		/// unreadable file fails before any server call.
		/// </summary>
		internal void UploadContainer(ContainerDTO containerDTO, TeamDTO team, IProgress<SparkUploadStatusInfo> progress = null)
		{
			try
			{
				Dictionary<string, Stream> uploadDict = new Dictionary<string, Stream>();

				int totalUploadBytes = 0;
				int filesUploaded = 0;

				// FileList maps a relative path to indexes in ReleaseItems; this resets the size
				// counters of every referenced release so the loop below adds up from zero.
				containerDTO.FileList.ToList().ForEach(kvp => kvp.Value.ForEach(idx =>
				{
					containerDTO.ReleaseItems[idx].OriginalFileSizeInBytes = containerDTO.ReleaseItems[idx].SizeInBytes = 0;
				}));

				// Add files to upload dictionary
				foreach (var kvp in containerDTO.FileList)
				{
					filesUploaded++;
					// Percent of files prepared so far; for example, the third of four files
					// reports 75.
					float fpercent = 100 * ((float)filesUploaded / (float)containerDTO.FileList.Count);
					int percent = (int)fpercent;
					progress?.Report(new SparkUploadStatusInfo()
					{
						TitleText = $"Preparing Upload {percent}% Complete",
						Description = "Processing " + kvp.Key,
						Percent = percent
					});
					string localSourceFile = Path.Combine(containerDTO.LocalPath, kvp.Key);

					var uploadBytes = File.ReadAllBytes(localSourceFile);
					// Each release that lists this file gets its byte count added, so a file
					// shared by two releases counts toward both releases' totals.
					long originalFileSizeInBytes = new FileInfo(localSourceFile).Length;
					int sizeInBytes = uploadBytes.Length;
					// The running total is the denominator for the upload percentages reported
					// later.
					totalUploadBytes += sizeInBytes;
					kvp.Value.ForEach(idx =>
					{
						containerDTO.ReleaseItems[idx].SizeInBytes += sizeInBytes;
						containerDTO.ReleaseItems[idx].OriginalFileSizeInBytes += originalFileSizeInBytes;
					});

					uploadDict.Add(kvp.Key, new MemoryStream(uploadBytes));
				}

				// Registers the container before any blob is written; the server's reply supplies
				// ContainerUploadToken, which the next lines use.
				AddTeamContainer(containerDTO, team);

				var url = containerDTO.ContainerUploadToken;
				// The token serves as the blob container URI, with no separate credential.
				BlobContainerClient bccClient = new BlobContainerClient(new Uri(url));
				long uploadedBytes = 0;
				foreach (var fileToAdd in uploadDict)
				{
					long fileSize = fileToAdd.Value.Length;
					// fileStart holds the bytes of all earlier files, which the progress handler
					// adds to the current blob's count.
					long fileStart = uploadedBytes;
					uploadedBytes += fileSize;

					int percentComplete = 0;
					int lastPercentComplete = 0;
					string fileName = Path.Combine(containerDTO.LocalPath, fileToAdd.Key);
					var progressHandler = new global::System.Progress<long>();
					progressHandler.ProgressChanged += (sender, fileUploaded) =>
					{
						// fileUploaded is the byte count for the current blob only, so the earlier
						// files are added before dividing by the total across all files. Example: 50
						// bytes into the second of two 100-byte files reports 75%.
						percentComplete = (int)(100 * ((float)(fileStart + fileUploaded) / (float)totalUploadBytes));
						if (percentComplete == lastPercentComplete) return;
						lastPercentComplete = percentComplete;
						// Reports only when the whole percent changes and lands on a multiple of
						// five, so a jump such as 9 to 11 reports nothing for 10.
						if (percentComplete % 5 == 0)
							progress?.Report(new SparkUploadStatusInfo()
							{
								TitleText = $"Container Upload {percentComplete}% Complete",
								Description = "Uploading " + fileToAdd.Key,
								Percent = percentComplete
							});
					};
					var uploadOptions = new BlobUploadOptions()
					{
						ProgressHandler = progressHandler
					};
					// The FileList key, a relative path, becomes the blob name inside the
					// container.
					var client = bccClient.GetBlobClient(fileToAdd.Key);

					var t = client.UploadAsync(fileToAdd.Value, uploadOptions);
					// Blocks until the upload ends; a failure comes out of Wait as an
					// AggregateException and reaches the catch below.
					t.Wait();
				}

				progress?.Report(new SparkUploadStatusInfo()
				{
					Description = "Marking Container '" + containerDTO.ContainerName + "' Ready for Use",
					Percent = 100,
					TitleText = "Marking Container '" + containerDTO.ContainerName + "' Ready for Use"
				});

				// This must be set before UpdateTeamContainer so the server receives the uploaded
				// flag. It also keeps the finally block from deleting the container. If the update
				// itself throws, the catch clears it again and the container is deleted.
				containerDTO.ContainerUploaded = true;
				UpdateTeamContainer(containerDTO, team);
			}
			catch (Exception ex)
			{
				containerDTO.ContainerUploaded = false;
				// Logs the failure and rethrows with throw, which keeps the original stack trace;
				// the finally block then deletes the container.
				TallelorLogging.LogMessage(TallelorVerbosity.High, "Upload container " + containerDTO.ContainerName + " failed. Error :" + ex.Message);
				throw;
			}
			finally
			{
				// Runs on success and on failure; any container not flagged uploaded is deleted,
				// including one whose failure came from AddTeamContainer or a file read.
				if (containerDTO.ContainerUploaded == false)
				{
					progress?.Report(new SparkUploadStatusInfo()
					{
						Description = "Deleting Container '" + containerDTO.ContainerName + "' Due to Error during Upload",
						Percent = 100,
						TitleText = "Deleting Container '" + containerDTO.ContainerName + "' Due to Error during Upload"
					});
					DeleteTeamContainer(containerDTO, team);
				}
			}
		}

		/// <summary>
		/// Posts the whole container to its ID path; UploadContainer uses this to send the final
		/// uploaded state.
		/// </summary>
		public void UpdateTeamContainer(ContainerDTO container, TeamDTO team)
		{
			string url = GetUrl($"/Teams/{team.TeamID}/Containers/{container.ContainerID}").ToString();
			Post(url, container);
		}

		/// <summary>
		/// Only the upload token is copied from the server's reply; other fields of the returned
		/// container are not copied.
		/// </summary>
		private void AddTeamContainer(ContainerDTO container, TeamDTO team)
		{
			var builder = GetUrl($"/Teams/{team.TeamID}/Containers");
			var updatedContainer = RestClient.Execute<ContainerDTO>(HttpMethod.Put, builder.ToString(), CurrentAuthorization, container);
			container.ContainerUploadToken = updatedContainer.ContainerUploadToken;
		}

		public void DeleteTeamContainer(ContainerDTO container, TeamDTO team)
		{
			string url = GetUrl($"/Teams/{team.TeamID}/Containers/{container.ContainerID}").ToString();
			Delete(url);
		}

		/// <summary>
		/// Reads one release JSON file, applies the version override, and throws ArgumentException
		/// when the name or the version differs from the first release already added.
		/// </summary>
		private void AddReleaseFileToContainer(string rootFolder, ContainerDTO containerDTO, string releaseFileName, string overrideVersion)
		{
			string fullReleaseFileName = Path.Combine(rootFolder, releaseFileName);

			string json = File.ReadAllText(fullReleaseFileName);
			ReleaseDTO release = JsonUtility.Deserialize<ReleaseDTO>(json);
			// Null keeps the version from the file; any non-null value, even an empty string,
			// replaces it.
			if (overrideVersion != null)
				release.ContainerVersion = overrideVersion;

			// All releases must have the same release name (this is really a validation check)
			if (containerDTO.ReleaseItems.Count > 0)
			{
				if (release.ContainerName != containerDTO.ReleaseItems[0].ContainerName || release.ContainerVersion != containerDTO.ReleaseItems[0].ContainerVersion)
					throw new ArgumentException("All releases must have the same container name");
			}

			containerDTO.ReleaseItems.Add(release);

			// add file to release file list
			foreach (var targetFile in release.Contents)
			{
				string fullSourceFile = Path.Combine(rootFolder, targetFile.Path);

				// If file does not exist try to find a match from wildcard
				if (File.Exists(fullSourceFile) == false)
				{
					// A wildcard path that is not found as written is matched against the
					// directory. The first match from Directory.GetFiles is taken, and the path is
					// rewritten to that file name in the pattern's folder, so later lookups via
					// Path.Combine(LocalPath, key) find it again.
					if (targetFile.Path.Contains("*"))
					{
						string? dir = Path.GetDirectoryName(fullSourceFile);
						string? filename = Path.GetFileName(fullSourceFile);
						var files = Directory.GetFiles(dir, filename);
						if (files.Length > 0)
						{
							targetFile.Path = Path.Combine(Path.GetDirectoryName(targetFile.Path), Path.GetFileName(files[0]));
							fullSourceFile = files[0];
						}
					}

					// STILL does not exist? failed......
					if (File.Exists(fullSourceFile) == false)
						throw new FileNotFoundException("The file " + targetFile.Path + " was not found on the file system.  Could not upload channels");

				}

				// Records this release's index under the path, so a file listed by two releases
				// maps to both, for example "bin/app.dll" to [0, 1]; IndexOf finds the release
				// appended just above.
				if (containerDTO.FileList.ContainsKey(targetFile.Path))
					containerDTO.FileList[targetFile.Path].Add(containerDTO.ReleaseItems.IndexOf(release));
				else
					containerDTO.FileList.Add(targetFile.Path, new List<int>() { containerDTO.ReleaseItems.IndexOf(release) });

				// Stores the resolved file's length and MD5 hex hash on the content entry, and the
				// seek makes the hash read start at byte zero.
				using (FileStream fs = new FileStream(fullSourceFile, FileMode.Open, FileAccess.Read))
				{
					targetFile.SizeInBytes = fs.Length;
					fs.Seek(0, SeekOrigin.Begin);
					targetFile.Hash = SecurityUtilities.ComputeMD5Hex(fs, false);
				}

			}
		}
		#endregion Containers

		#region Devices
		/// <summary>
		/// Factory info sits under /Devices, not under a team; both values are put into the path as
		/// given.
		/// </summary>
		public DeviceFactoryInfoDTO GetFactoryInfo(string platformFamily, string deviceHardwareID)
		{
			string url = GetUrl("/Devices/FactoryInfo/" + platformFamily + "/" + deviceHardwareID).ToString();
			return Get<DeviceFactoryInfoDTO>(url);
		}

		/// <summary>
		/// Sends a PUT to /Devices and returns the raw response string.
		/// </summary>
		internal string ProvisionDevice(DeviceDTO deviceDto)
		{
			var builder = GetUrl("/Devices");
			return Put(builder.ToString(), deviceDto);
		}

		/// <summary>
		/// Uses the same empty-to-all-zero-Guid substitution as GetTeamContainers.
		/// </summary>
		public DeviceSearchResultsDTO GetTeamDevices(string teamId = "")
		{
			if (teamId == "")
				teamId = Guid.Empty.ToString();
			string searchUrl = GetUrl("/Teams/" + teamId + "/Devices").ToString();
			return Get<DeviceSearchResultsDTO>(searchUrl);
		}

		/// <summary>
		/// Device update and delete use the same team and ID path shape as the container methods,
		/// sent with POST and DELETE.
		/// </summary>
		public void UpdateTeamDevice(DeviceDTO device, TeamDTO team)
		{
			string url = GetUrl($"/Teams/{team.TeamID}/Devices/{device.DeviceID}").ToString();
			Post(url, device);
		}

		public void DeleteTeamDevice(DeviceDTO device, TeamDTO team)
		{
			string url = GetUrl($"/Teams/{team.TeamID}/Devices/{device.DeviceID}").ToString();
			Delete(url);
		}

		#endregion Devices
	}
}
