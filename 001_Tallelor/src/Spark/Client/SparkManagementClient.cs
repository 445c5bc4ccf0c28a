/*
 * Builds a container description from ".release.json" files in a folder, uploads the listed files
 * to blob storage, and registers the container with a management service over REST.
 * CreateContainerData reads each release file through AddReleaseFileToContainer, which resolves
 * every listed file, records in FileList which releases use it, and stores its size and MD5 hash.
 * UploadContainer then loads the files in FileList into memory and totals the sizes for each
 * release. It calls AddContainer to get an upload token, uploads each file as a blob under that
 * token, and posts the container with ContainerUploaded set. CreateContainerData must run first,
 * because UploadContainer relies on the LocalPath, FileList and ReleaseItems it fills in; an
 * upload that fails is deleted on the server.
 */
using System;
using Tallelor.Spark.DataTransferObjects;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using Tallelor.ServiceFramework;
using Tallelor.Utility;

using System.Net.Http.Headers;
using Azure.Storage.Blobs;
using System.Linq;
using Azure.Storage.Blobs.Models;
using Tallelor.Spark.Security;

namespace Tallelor.Spark.Client
{
    /// <summary>
    /// Payload that UploadContainer reports through IProgress during preparation, upload,
    /// completion and cleanup.
    /// </summary>
    public class SparkUploadStatusInfo
    {
        public string TitleText { get; set; }
        public int Percent { get; set; }
        public string Description { get; set; }
    }

    internal class SparkManagementClient : SparkClientBase
    {
        /// <summary>
        /// Single shared instance, built by the private constructor for the Management endpoint
        /// type.
        /// </summary>
        public static SparkManagementClient SharedSparkClient { get; }  = new SparkManagementClient();

        private SparkManagementClient()
            : base(SparkEndPointType.Management)
        {
        }

        /// <summary>
        /// Sets the server address and authorization directly instead of passing an endpoint type
        /// to the base constructor.
        /// </summary>
        private SparkManagementClient(string serviceBaseAddress, AuthorizationDTO authDTO)
        {
            this.currentServer = serviceBaseAddress;
            CurrentAuthorization = authDTO;
        }


        /// <summary>
        /// Queries GET /Containers with filters and paging; with the defaults it asks for page 0
        /// holding one item, sorted by version_desc.
        /// </summary>
        public ContainerSearchResultsDTO GetContainers(String containerName = "", String containerVersion = "",
            String channelId = "", String releaseName = "", String trackType = "", int pageIndex = 0, int pageSize = 1,
            String sortOrder = "version_desc")
        {
            // An empty channel ID is replaced with the text of Guid.Empty, so the channelID
            // parameter always holds a GUID string.
            if (channelId == "")
                channelId = Guid.Empty.ToString();

            // Values are inserted into the query string as given, with no URL encoding.
            string resource = GetUrl($"/Containers?" +
                                     $"containerName={containerName}&" +
                                     $"containerVersion={containerVersion}&" +
                                     $"channelID={channelId}&" +
                                     $"releaseName={releaseName}&" +
                                     $"trackType={trackType}&" +
                                     $"pageIndex={pageIndex}&" +
                                     $"pageSize={pageSize}&" +
                                     $"sortOrder={sortOrder}").ToString();

            var containerArray = this.Get<ContainerSearchResultsDTO>(resource);

            return containerArray;

        }


        /// <summary>
        /// Looks up channels through GET /Channels, with the name appended to the query as given.
        /// </summary>
        public ChannelDTOCollection GetChannels(String channelName)
        {
            string resource = GetUrl("/Channels?channelName=" + channelName).ToString();
            return this.Get<ChannelDTOCollection>(resource);

        }

        /// <summary>
        /// PUTs the container to /Containers and copies only ContainerUploadToken from the response
        /// back onto the same object; UploadContainer reads it next as the blob container address.
        /// </summary>
        private void AddContainer(ContainerDTO container)
        {
            var uri = GetUrl("/Containers");

            var result = RestClient.Execute<ContainerDTO>(HttpMethod.Put,
                                                          uri.ToString(),
                                                          CurrentAuthorization,
                                                          container);

            container.ContainerUploadToken = result.ContainerUploadToken ;
        }



         /// <summary>
         /// Throws on an empty file list, so First() below always finds a release. The container
         /// gets a fresh ID, an expiry three months after local now, and defaults for track and
         /// type that the first release then overwrites.
         /// </summary>
         internal ContainerDTO CreateContainerData(string rootFolder, String[] releaseFiles, string overrideVersion)
        {
            if ( releaseFiles.Length == 0 )
                    throw new ApplicationException("No \".release.json\" files found in folder " + rootFolder);


            var container = new ContainerDTO
            {
                LocalPath = rootFolder,
                ReleaseItems = new ReleaseDTOCollection(),
                ContainerID = Guid.NewGuid(),
                ExpirationDate = DateTime.Now.AddMonths(3),
                TrackType = Spark.SparkTrackType.Development,
                ContainerType = Spark.SparkContainerType.Software

            };

            foreach (var releaseFile in releaseFiles)
                 AddReleaseFileToContainer(rootFolder, container, releaseFile, overrideVersion);


            // Name and version agree across all releases, as AddReleaseFileToContainer checked;
            // type, track and notes are not checked and come from the first release only.
            var containerRelease = container.ReleaseItems.First();
            container.ContainerName = containerRelease.ContainerName;
            container.ContainerVersion = containerRelease.ContainerVersion;
            container.ContainerType = containerRelease.ContainerType;
            container.TrackType = containerRelease.TrackType;
            container.ReleaseNotes = containerRelease.ReleaseNotes;
            container.ContainerVersion = containerRelease.ContainerVersion;

            return container;
        }

        /// <summary>
        /// Reads one release file as JSON into a ReleaseDTO, checks it against the first release in
        /// the container, and resolves, sizes and hashes each file it lists.
        /// </summary>
        private void AddReleaseFileToContainer(string rootFolder, ContainerDTO containerDTO, String releaseFileName, string overrideVersion)
        {
            var fullReleasePath = Path.Combine(rootFolder, releaseFileName);
            string json_serialized = File.ReadAllText(fullReleasePath);
            ReleaseDTO releaseInstruction = JsonUtility.Deserialize<ReleaseDTO>(json_serialized);

            // The override is applied before the comparison below, so release files whose versions
            // differ on disk still match when an override is given.
            if (overrideVersion != null)
                releaseInstruction.ContainerVersion = overrideVersion;

            // Both name and version must equal those of the first release; the first release is
            // accepted without comparison.
            if ( containerDTO.ReleaseItems.Count > 0)
            {
                if (releaseInstruction.ContainerName != containerDTO.ReleaseItems[0].ContainerName ||
                    releaseInstruction.ContainerVersion != containerDTO.ReleaseItems[0].ContainerVersion)
                    throw new ArgumentException("All releases must have the same container name");
            }

            // Added before its contents are scanned, so IndexOf below finds this release's
            // position.
            containerDTO.ReleaseItems.Add(releaseInstruction);


            foreach (var releaseFile in releaseInstruction.Contents)
            {
                var filePath = Path.Combine(rootFolder, releaseFile.Path);

                if (!File.Exists(filePath))
                {
                    // A wildcard is matched only in the file-name part, and only the first match
                    // is used. The pattern is replaced by that file name, kept in the pattern's
                    // folder, so Upload finds it again under LocalPath.
                    if (releaseFile.Path.Contains("*"))
                    {
                        var files = Directory.GetFiles(Path.GetDirectoryName(filePath),
                                                       Path.GetFileName(filePath));

                        if (files.Length > 0)
                        {
                            releaseFile.Path = Path.Combine(Path.GetDirectoryName(releaseFile.Path), Path.GetFileName(files[0]));
                            filePath = files[0];
                        }
                    }
                    if (!File.Exists(filePath))
                        throw new FileNotFoundException("The file " + releaseFile.Path +
                                                    " was not found on the file system.  Could not upload channels");
                }


                // FileList maps each relative path to the indexes of releases that list it; a file
                // shared by two releases is stored once with both indexes, and a file listed twice
                // in one release gets that index twice.
                if (containerDTO.FileList.ContainsKey(releaseFile.Path))
                    containerDTO.FileList[releaseFile.Path].Add( containerDTO.ReleaseItems.IndexOf(releaseInstruction));
                else
                    containerDTO.FileList.Add(releaseFile.Path, new List<int> () {containerDTO.ReleaseItems.IndexOf(releaseInstruction) });



                // Size and MD5 hash are taken from the resolved file, after any wildcard match has
                // replaced the path.
                using (FileStream fileContentsStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    releaseFile.SizeInBytes = fileContentsStream.Length;
                    fileContentsStream.Seek(0, SeekOrigin.Begin);
                    releaseFile.Hash = SecurityUtilities.ComputeMD5Hex(fileContentsStream, false);
                }
            }
        }

          /// <summary>
          /// Reads every file in FileList into memory and registers the container to get an upload
          /// token. It uploads each stream as a blob, blocking until each is done, then posts the
          /// container marked as uploaded. Any exception is logged and rethrown, and the finally
          /// block deletes the container whenever the flag is not set.
          /// </summary>
          internal void UploadContainer(
             ContainerDTO containerDTO,
             IProgress<SparkUploadStatusInfo> progress = null)
          {

              try
              {
                  //Prepare the container
                  var containerStreams = new Dictionary<string, Stream>();
                  int totalUploadBytes = 0;
                  var count = 0;

                  // Loop through the file list to get the streams and size.
                  //   and update the release item with the correct size
                  foreach (var fileItem in containerDTO.FileList)
                  {
                      foreach (int releaseID in fileItem.Value)
                      {
                          // Both size fields of every release in FileList are zeroed first, so the
                          // sums below start from nothing instead of adding onto earlier values.
                          containerDTO.ReleaseItems[releaseID].OriginalFileSizeInBytes  = containerDTO.ReleaseItems[releaseID].SizeInBytes = 0;
                      }
                  }


                  foreach (var fileItem in containerDTO.FileList)
                  {
                      count++;
                      // Preparation progress counts files, not bytes: the third of four files
                      // reports 75.
                      float percentComplete = 100 * ((float)count / (float)containerDTO.FileList.Count);

                      progress?.Report(new SparkUploadStatusInfo
                      {
                          TitleText = $"Preparing Upload {(int)percentComplete}% Complete",
                          Description = "Processing " + fileItem.Key,
                          Percent = (int)percentComplete
                      }
                                        );

                      string fullFilePath = Path.Combine(containerDTO.LocalPath, fileItem.Key);
                      var fileInfo = new FileInfo(fullFilePath);
                      // Both sizes come from the same file, read in full; the byte arrays stay in
                      // memory as MemoryStreams until all blobs are uploaded.
                      var fileContents = File.ReadAllBytes(fullFilePath);
                      var originalFileSize = fileInfo.Length;
                      int fileSize = fileContents.Length;
                      totalUploadBytes +=   fileSize;
                      foreach (int releaseID in fileItem.Value)
                      {
                          containerDTO.ReleaseItems[releaseID].SizeInBytes += fileSize;
                          containerDTO.ReleaseItems[releaseID].OriginalFileSizeInBytes  += originalFileSize;
                      }
                      containerStreams.Add(fileItem.Key, new MemoryStream(fileContents));
                  }


                  // Registration happens only after every file has been read, so a missing or
                  // unreadable file fails before the server learns of the container.
                  AddContainer(containerDTO);
                  var uploadToken = containerDTO.ContainerUploadToken;

                  // No credential is passed, so access rests on what the token URI itself grants.
                  var container = new BlobContainerClient(new Uri(uploadToken));


                long uploadedBytes = 0;
                foreach (var fileToAdd in containerStreams)
                {
                    var fileUploadSize = fileToAdd.Value.Length;
                    // fileStart is captured by the handler, so each file's progress is offset by
                    // the bytes of the files before it.
                    long fileStart = uploadedBytes;
                    uploadedBytes += fileUploadSize;

                    int percentComplete = 0;
                    int lastPercentComplete = 0;
                    string fullFilePath = Path.Combine(containerDTO.LocalPath, fileToAdd.Key);
                    // Progress<long> raises ProgressChanged through the synchronization context
                    // captured when it is created, or the thread pool if there is none, so a
                    // handler may run after Wait has returned.
                    var fileProgress = new Progress<long>();
                    fileProgress.ProgressChanged += (sender, fileUploaded) =>
                    {
                         // Bytes of the earlier files and of the current file are divided by the
                         // total of all files. For example, 50 bytes into the second of two 100-byte
                         // files is 75.
                         percentComplete= (int)(100f * ((float)(fileStart + fileUploaded) / (float)totalUploadBytes));
                        // Reports go out only when the whole percentage changes and lands on a
                        // multiple of 5; a multiple of 5 that is jumped over is not reported.
                        if (percentComplete != lastPercentComplete)
                        {
                            lastPercentComplete = percentComplete;

                            if (percentComplete % 5 == 0)
                                progress?.Report(new SparkUploadStatusInfo
                                                 {
                                                         TitleText =
                                                                 $"Container Upload {percentComplete}% Complete",
                                                         Description = "Uploading " + fileToAdd.Key,
                                                         Percent = percentComplete
                                                 }
                                );
                        }
                    };

                    var uploadOptions = new BlobUploadOptions()
                    {
                            ProgressHandler = fileProgress
                    };
                    var blob = container.GetBlobClient(fileToAdd.Key);
                    var result = blob.UploadAsync(fileToAdd.Value,
                                        uploadOptions);
                    // Wait blocks until the blob is written; a failed upload surfaces here as an
                    // AggregateException, which the catch below handles.
                    result.Wait();

                }



                progress?.Report(new SparkUploadStatusInfo
                 {
                         Description = "Marking Container '" + containerDTO.ContainerName + "' Ready for Use",
                         Percent = 100,
                         TitleText = "Marking Container '" + containerDTO.ContainerName + "' Ready for Use"
                 }
                );

                  // The flag is set before UpdateContainer, so the server receives it. If the
                  // update call then throws, the catch clears it and the finally block deletes the
                  // container.
                  containerDTO.ContainerUploaded = true;
                 UpdateContainer(containerDTO);

              }
              catch(Exception e)
              {
                  containerDTO.ContainerUploaded = false;
                  // The exception is logged and then rethrown unchanged with throw;, keeping its
                  // stack trace.
                  TallelorLogging.LogMessage(TallelorVerbosity.High, "Upload container " + containerDTO.ContainerName + " failed. Error :" + e.Message);
                  throw;
              }
            finally
              {
                  // This also runs when AddContainer itself failed, so a delete is sent for an ID
                  // the server may not have; if ForceDeleteContainer throws here, that exception
                  // replaces the one being rethrown.
                  if (!containerDTO.ContainerUploaded)
                  {
                      progress?.Report(new SparkUploadStatusInfo
                                      {
                                              Description =
                                                      "Deleting Container '" + containerDTO.ContainerName +
                                                      "' Due to Error during Upload",
                                              Percent = 100,
                                              TitleText =
                                                      "Deleting Container '" + containerDTO.ContainerName +
                                                      "' Due to Error during Upload"
                                      }
                      );
                      ForceDeleteContainer(containerDTO);
                  }
              }
        }

        /// <summary>
        /// POSTs the whole container, including ContainerUploaded and the recomputed sizes, to
        /// /Containers/{ContainerID}.
        /// </summary>
        private void UpdateContainer(ContainerDTO container)
        {
            string resource = GetUrl($"/Containers/{container.ContainerID}").ToString();

            Post(resource, container);
        }

        /// <summary>
        /// Sends DELETE to the same /Containers/{ContainerID} resource that UpdateContainer posts
        /// to.
        /// </summary>
        private void ForceDeleteContainer(ContainerDTO container)
        {
            string resource = GetUrl($"/Containers/{container.ContainerID}").ToString();

            Delete(resource);
        }
    }
}
