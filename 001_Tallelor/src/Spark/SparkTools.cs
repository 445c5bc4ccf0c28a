/*
 * Wraps the shared Spark clients for team tools and release handling. SparkTeamTools forwards
 * team, member, container, device and artifact calls to SparkTeamClient.SharedSparkClient. It
 * moves containers between tracks and devices between a team's device groups before sending
 * updates, and keeps per-team key files in step between local disk and a SecurityData artifact.
 * SparkTools writes a *.release.json manifest listing a folder's files, uploads such manifests as
 * one container after logging in to the management endpoint, and downloads a container's files
 * after logging in to the team endpoint.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Tallelor.ServiceFramework;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.Spark.Security;
using Tallelor.System;
using Tallelor.Utility;

namespace Tallelor.Spark
{
    public static class SparkTeamTools
    {
        public class DeviceKeyInfo
        {
            public string? PublicKey { get; set; }
            public string? PrivateKey { get; set; }
        }
        /// <summary>
        /// Any exception from the login is swallowed and reported only as false, so callers get no
        /// reason for the failure.
        /// </summary>
        public static bool Login(string url, string login, string password)
        {
            try
            {
                SparkTeamClient.SharedSparkClient.LoginToSpark(url,
                    SparkEndPointType.Teams,
                                        SecurityGroopType.Account,
                                        login,
                                        SecureLocalStrings.ToSecureString(password),
                                        null,
                                        "Tallelor Client Tools");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static TeamDTOCollection? GetTeams()
        {
            return SparkTeamClient.SharedSparkClient.GetTeams();
        }
        public static TeamDTO? AddTeam(TeamDTO addTeamDTO)
        {
            return SparkTeamClient.SharedSparkClient.CreateTeam(addTeamDTO.TeamName);
        }
        public static string RemoveTeam(TeamDTO teamDto)
        {
            return SparkTeamClient.SharedSparkClient.DeleteTeam(teamDto.TeamID);
        }
        public static TeamDTOCollection? GetTeamMembers(Guid teamID)
        {
            return SparkTeamClient.SharedSparkClient.GetTeamMembers(teamID);
        }
        public static ContainerSearchResultsDTO GetTeamContainers(Guid teamID)
        {
            return SparkTeamClient.SharedSparkClient.GetTeamContainers(teamID.ToString(), "", 0);
        }
        public static TeamDTO AddTeamMember(Guid teamID, String emailAddress)
        {
            return SparkTeamClient.SharedSparkClient.InviteTeamMember(teamID, emailAddress);
        }
        public static String RemoveTeamMember(Guid teamID, String emailAddress)
        {
            return SparkTeamClient.SharedSparkClient.RevokeTeamMember(teamID, emailAddress);
        }
        /// <summary>
        /// Moves a container one step toward Release: Development goes to Beta, while Beta and
        /// Submission both go to Release. A container in Release or any other track returns without
        /// an update. The track is set on the passed object before the server call, so the caller's
        /// DTO already shows the new track if that call throws.
        /// </summary>
        public static void PromoteApplication(TeamDTO team, ContainerDTO container)
        {
            switch (container.TrackType)
            {
                case SparkTrackType.Development:
                    container.TrackType = SparkTrackType.Beta;
                    break;
                case SparkTrackType.Beta:
                case SparkTrackType.Submission:
                    container.TrackType = SparkTrackType.Release;
                    break;
                default:
                    return;
            }
            SparkTeamClient.SharedSparkClient.UpdateTeamContainer(container, team);
        }
        /// <summary>
        /// Reverse of PromoteApplication: Release goes to Beta, Beta and Submission both go to
        /// Development, and any other track returns without sending an update.
        /// </summary>
        public static void DemoteApplication(TeamDTO team, ContainerDTO container)
        {
            switch (container.TrackType)
            {
                case SparkTrackType.Beta:
                case SparkTrackType.Submission:
                    container.TrackType = SparkTrackType.Development;
                    break;
                case SparkTrackType.Release:
                    container.TrackType = SparkTrackType.Beta;
                    break;
                default:
                    return;
            }
            SparkTeamClient.SharedSparkClient.UpdateTeamContainer(container, team);
        }
        public static void RemoveTeamContainer(TeamDTO team, ContainerDTO container)
        {
            SparkTeamClient.SharedSparkClient.DeleteTeamContainer(container, team);
        }
        public static DeviceSearchResultsDTO? GetTeamDevices(Guid teamID)
        {
            return SparkTeamClient.SharedSparkClient.GetTeamDevices(teamID.ToString());
        }
        public static void RemoveTeamDevice(TeamDTO team, DeviceDTO device)
        {
            SparkTeamClient.SharedSparkClient.DeleteTeamDevice(device, team);
        }
        /// <summary>
        /// Steps a device from the development group to the beta group, or from the beta group to
        /// the release group. A device in the release group, or in none of this team's groups, is
        /// left unchanged and not sent. The beta check runs first, so if a team's beta and
        /// development IDs are equal the device moves to release.
        /// </summary>
        public static void DemoteDevice(TeamDTO team, DeviceDTO device)
        {
            if (device.GroopID == team.BetaDeviceGroup)
            {
                device.GroopID = team.ReleaseDeviceGroup;
            }
            else if (device.GroopID == team.DevelopmentDeviceGroup)
            {
                device.GroopID = team.BetaDeviceGroup;
            }
            else
            {
                return;
            }
            SparkTeamClient.SharedSparkClient.UpdateTeamDevice(device, team);
        }
        /// <summary>
        /// Steps the opposite way to DemoteDevice: release group to beta, and beta to development;
        /// any other group returns without an update.
        /// </summary>
        public static void PromoteDevice(TeamDTO team, DeviceDTO device)
        {
            if (device.GroopID == team.ReleaseDeviceGroup)
            {
                device.GroopID = team.BetaDeviceGroup;
            }
            else if (device.GroopID == team.BetaDeviceGroup)
            {
                device.GroopID = team.DevelopmentDeviceGroup;
            }
            else
            {
                return;
            }
            SparkTeamClient.SharedSparkClient.UpdateTeamDevice(device, team);
        }
        /// <summary>
        /// Sends the device as it stands, so the new name has to be set on the DTO before calling.
        /// </summary>
        public static void RenameDevice(TeamDTO team, DeviceDTO device)
        {
            SparkTeamClient.SharedSparkClient.UpdateTeamDevice(device, team);
        }
        public static String RemoveDevelopmentKey(TeamDTO team, ArtifactDTO artifact)
        {
            return SparkTeamClient.SharedSparkClient.DeleteArtifact(team.TeamID, artifact.ArtifactName, artifact.ArtifactGroup);
        }
        public static ArtifactDTOCollection? GetTeamDevelopmentKeys(TeamDTO team)
        {
            // Lists the team's artifacts in the SecurityData group, the same group
            // CreateDevelopmentKey checks for an existing key and uploads new keys to.
            return SparkTeamClient.SharedSparkClient.GetArtifacts(team.TeamID, "", "SecurityData");
        }
        /// <summary>
        /// If the team has no artifact under the derived name, a new key pair is created locally
        /// and uploaded. Otherwise the local key files are downloaded only when either is missing,
        /// and left untouched when both exist.
        /// </summary>
        public static void CreateDevelopmentKey(TeamDTO team, string keyName)
        {
            KeyFileInfo? keyFileNames = null;
            string artifactName = GetArtifactName(keyName);
            ArtifactDTOCollection? teamKeyCollection = GetTeamDevelopmentKeys(team);
            if (!teamKeyCollection.Any(x => x.ArtifactName == artifactName))
            {
                // key is new to this team, create it and load it up 
                keyFileNames = RemoteLinuxTools.CreateKeyFile(keyName);
                var list = new ArtifactDTOCollection();
                list.Add(new ArtifactDTO()
                {
                    ArtifactGroup = "SecurityData",
                    TeamID = team.TeamID,
                    ArtifactName = artifactName,
                    ArtifactCreator = team.MemberEmailAddress
                });
                // Requests an upload token for the single artifact in list; the matching token is
                // then picked by artifact name.
                var tokenValue = SparkTeamClient.SharedSparkClient.GetArtifactUploadTokens(team.TeamID, list);

                var info = new SparkTeamTools.DeviceKeyInfo()
                {
                    PublicKey = File.ReadAllText(keyFileNames.PublicKeyPath),
                    PrivateKey = File.ReadAllText(keyFileNames.PrivateKeyPath)
                };
                // Both key files travel as one JSON object holding their text, which the download
                // branch deserializes back into DeviceKeyInfo.
                var keyString = JsonUtility.Serialize(info);
                var artifact = tokenValue.FirstOrDefault(x => x.ArtifactName == artifactName);
                SparkTeamClient.SharedSparkClient.UploadDTO(artifact, new MemoryStream(Encoding.UTF8.GetBytes(keyString)));
            }
            else
            {
                // key exists at this location 
                keyFileNames = RemoteLinuxTools.GetKeyFileNames(keyName);
                if (!File.Exists(keyFileNames.PublicKeyPath) || !File.Exists(keyFileNames.PrivateKeyPath))
                {
                    {
                        // not loaded, download it
                        var list = new ArtifactDTOCollection();
                        list.Add(new ArtifactDTO()
                        {
                            ArtifactGroup = "SecurityData",
                            TeamID = team.TeamID,
                            ArtifactName = artifactName,
                            ArtifactCreator = team.MemberEmailAddress
                        });
                        // The list holds one artifact, so the first returned token is taken as the
                        // one for this key.
                        var tokenValue = SparkTeamClient.SharedSparkClient.GetArtifactDownloadTokens(team.TeamID, list);
                        using var ms = new MemoryStream();
                        SparkTeamClient.SharedSparkClient.DownloadDTO(tokenValue.First(), ms);
                        var info = JsonUtility.Deserialize<SparkTeamTools.DeviceKeyInfo>(Encoding.UTF8.GetString(ms.ToArray()));
                        // Only the public key's directory is created, so writing the private key
                        // relies on both paths sharing that folder.
                        if (!Directory.Exists(Path.GetDirectoryName(keyFileNames.PublicKeyPath)))
                            Directory.CreateDirectory(Path.GetDirectoryName(keyFileNames.PublicKeyPath));
                        File.WriteAllText(keyFileNames.PrivateKeyPath, info.PrivateKey);
                        File.WriteAllText(keyFileNames.PublicKeyPath, info.PublicKey);
                    }
                }
            }
        }
        /// <summary>
        /// Example: a key name of "My Key-01" reduces to "MyKey01" and gives the artifact name
        /// "MyKey01_DeviceKey".
        /// </summary>
        public static string GetArtifactName(string keyName)
        {
            string keyFileName = GetKeyName(keyName);
            return $"{keyFileName}_DeviceKey";
        }
        public static string GetKeyName(string keyName)
        {
            var keyFileName = keyName ?? "";
            // Removes every run of characters outside ASCII letters and digits, including spaces
            // and accented letters; a null name becomes empty. Names such as "a-b" and "ab"
            // therefore map to the same key and artifact.
            keyFileName = Regex.Replace(keyFileName, @"[^a-zA-Z0-9]+", string.Empty);
            return keyFileName;
        }
    }
    sealed class SparkTools
    {
        public void Upload(SparkConnectionInfo sparkInfo, string pathToManifestFolder, string? overrideVersion = null)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.High, $"Spark: Uploading to Azure");
            TallelorLogging.LogMessage(TallelorVerbosity.High, $"Path to release files: {pathToManifestFolder}");

            // Login sits outside the try, so a failed login is not logged here and propagates
            // straight to the caller.
            SparkManagementClient.SharedSparkClient.LoginToSpark(sparkInfo.Url,
                                        SparkEndPointType.Management,
                                        SecurityGroopType.Administrator,
                                        sparkInfo.Login,
                                        SecureLocalStrings.ToSecureString(sparkInfo.Password),
                                        null,
                                        null);

            try
            {
                DirectoryInfo info = new DirectoryInfo(pathToManifestFolder);
                // Only the folder's top level is searched, and just the file names are passed on
                // for UploadContainer to use with pathToManifestFolder. The pattern matches the
                // <releaseName>.release.json files that CreateManifest writes.
                FileInfo[] files = info.GetFiles("*release.json");

                UploadContainer(pathToManifestFolder, files.Select(x => x.Name).ToArray(), overrideVersion);

            }
            catch (Exception ex)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.High, ex.Message);
                throw;
            }
        }

        public ContainerDTO UploadContainer(string pathToManifestFolder, string[] releases, string overrideVersion)
        {
            // A null overrideVersion keeps the versions written in the release files.

            ContainerDTO? container = null;

            // Progress<T> posts each report to the synchronization context captured here, or to
            // the thread pool if there is none, so progress lines may be logged after the upload
            // call has returned.
            var progress = new Progress<SparkUploadStatusInfo>(progressInfo =>
            {
                TallelorLogging.LogMessage(TallelorVerbosity.High, $"{progressInfo.Percent}%: {progressInfo.Description}");
            });

            try
            {

                //create the container version of the manifests
                TallelorLogging.LogMessage(TallelorVerbosity.High, $"Spark: Creating Container");
                // All named manifests become one container object, which is then uploaded and
                // returned.
                container = SparkManagementClient.SharedSparkClient.CreateContainerData(pathToManifestFolder, releases, overrideVersion);

                TallelorLogging.LogMessage(TallelorVerbosity.High, "Spark: Uploading to Azure");
                //upload
                SparkManagementClient.SharedSparkClient.UploadContainer(container, progress);
                TallelorLogging.LogMessage(TallelorVerbosity.High, $"Spark: Uploading to Azure Complete");
            }
            catch (Exception ex)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.High, ex.Message);
                throw;
            }
            return container;
        }

        internal void CreateManifest(string workingDirectory, string releaseName, string version)
        {
            // Every manifest starts on the Development track, with releaseName used as the
            // channel, container and release name alike.
            ReleaseDTO releaseDto = new ReleaseDTO
            {
                TrackType = SparkTrackType.Development,
                ContainerType = SparkContainerType.Software,
                ContainerVersion = version,
                ChannelName = releaseName,
                ContainerName = releaseName,
                ReleaseName = releaseName,
                Contents = new ReleaseFileCollection()
            };

            // Get an array of all the filepaths to the files in the set directory.
            string[] files = Directory.GetFiles(workingDirectory, "*", SearchOption.AllDirectories);

            // Get the relative path of each file (removing the beginning of the filepath) to
            // add to the manifest file
            foreach (string absolutePath in files)
            {
                // Files are listed before the manifest is written, so the new manifest is left out
                // of Contents, but a manifest left in the folder by an earlier run is included.
                // Paths keep the platform separator, for example sub\a.dll on Windows.
                string relativePath = Path.GetRelativePath(workingDirectory, absolutePath);

                releaseDto.Contents.Add(new ReleaseFileDTO
                {
                    Path = relativePath
                });
            }

            // Serialize and create release.json
            String manifestPath = Path.Combine(workingDirectory, releaseName + ".release.json");
            string output = JsonUtility.Serialize(releaseDto);
            File.WriteAllText(manifestPath, output);
        }

        /// <summary>
        /// Fetches every file of one released container into downloadFolder, or only those whose
        /// path starts with fileName when one is given. If no channel or container version matches,
        /// nothing is downloaded and no error is raised.
        /// </summary>
        internal void Download(SparkConnectionInfo sparkInfo, string downloadFolder, string channelName, string channelVersion, string fileName = null)
        {
            TallelorLogging.LogMessage(TallelorVerbosity.High, $"Spark: Downloading to Channel {channelName} {channelVersion}");
            TallelorLogging.LogMessage(TallelorVerbosity.High, $"Path to release files: {downloadFolder}");

            // We use the Team Edition of spark because that's where the released data is stored.
            SparkTeamClient.SharedSparkClient.LoginToSpark(sparkInfo.Url,
                                        SparkEndPointType.Teams,
                                        SecurityGroopType.Account,
                                        sparkInfo.Login,
                                        SecureLocalStrings.ToSecureString(sparkInfo.Password),
                                        null,
                                        null);


            try
            {
                // Get a list of links with filename as keys and tokens as lists.
                Dictionary<string, string> filesAndTokens = new Dictionary<string, string>();

                if (!Directory.Exists(downloadFolder))
                    Directory.CreateDirectory(downloadFolder);

                // Get the list of channels and find the given 
                SparkReleaseInfoDTO releaseInfo = SparkTeamClient.SharedSparkClient
                    .GetAvailableReleases()
                    .Where(x => x.ChannelName == channelName)
                    .FirstOrDefault();

                // Channel names must match exactly, and only the first matching release is used.
                if (releaseInfo != null)
                {
                    // Get a list of containers for the channel found, then find the most recently updated container matching channelVersion
                    var containers = SparkTeamClient.SharedSparkClient
                        .GetContainers(releaseInfo.ChannelID, "*")
                        .OrderByDescending(x => x.ExpirationDate);
                    // Containers come with the latest ExpirationDate first, and the first whose
                    // Version starts with channelVersion wins. The match is a plain prefix, so
                    // "2.1" selects "2.1.5" but would also select "2.10.0".
                    foreach (SparkContainerDTO container in containers)
                    {
                        if (container.Version.StartsWith(channelVersion))
                        {
                            // Get list of releases to get tokens in each release
                            var release = SparkTeamClient.SharedSparkClient.GetDownloadToken(container.ReleaseID, DateTime.Now.AddMinutes(15), false);

                            // The tokens were requested to expire 15 minutes after local now. Each
                            // content path is added once; a repeated path would make
                            // Dictionary.Add throw.
                            foreach (var content in release.Contents)
                            {
                                //only add to filelist if no fileName filter or the filename starts with the filename filter
                                if (String.IsNullOrEmpty(fileName) || content.Path.StartsWith(fileName))
                                    filesAndTokens.Add(content.Path, content.DownloadToken.ToString());
                            }

                            break; //we only want to grab the tokens for the single matching container and break out
                        }
                    }
                }

                foreach (KeyValuePair<string, string> fileAndToken in filesAndTokens)
                {
                    string downloadUrl = fileAndToken.Value;
                    // Path.Combine returns the second path alone when that path is rooted, and the
                    // key may hold .. segments, so the result is checked against downloadFolder
                    // before anything is written.
                    string destinationFilePath = Path.Combine(downloadFolder, fileAndToken.Key);
                    if (!IsInsideFolder(downloadFolder, destinationFilePath))
                    {
                        TallelorLogging.LogMessage(TallelorVerbosity.High, $"Skipping {fileAndToken.Key}: path is outside {downloadFolder}");
                        continue;
                    }
                    TallelorLogging.LogMessage(TallelorVerbosity.High, $"Starting Download of {fileAndToken.Key} to {downloadFolder}");
                    DownloadUtility d = new DownloadUtility(downloadUrl, destinationFilePath);
                    var lastProgress = 0;
                    // The cast truncates, and a line is logged only when the whole percent changes
                    // onto a multiple of 5. For example, reports of 4.9, 5.2 and 5.8 give 4, 5 and
                    // 5, logging "5%" once. A null percent throws at .Value.
                    d.ProgressChanged += (_, __, percent) =>
                    {
                        var p = (int)percent!.Value;
                        if (p != lastProgress && p % 5 == 0)
                            TallelorLogging.LogMessage(TallelorVerbosity.High, $"{p}%");
                        lastProgress = p;
                    };
                    // The token is never cancelled and Wait blocks until each file finishes, so
                    // files download one after another. A failed download surfaces as an
                    // AggregateException, whose message is what gets logged below.
                    var cts = new CancellationTokenSource();
                    d.StartDownload(cts.Token).Wait();
                    TallelorLogging.LogMessage(TallelorVerbosity.High, $"Download of {fileAndToken.Key} Complete.");
                }
            }
            catch (Exception ex)
            {
                TallelorLogging.LogMessage(TallelorVerbosity.High, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Expands both paths and appends a separator to the base, so a sibling such as /tmp/dl2/x
        /// does not count as inside /tmp/dl. Example: base /tmp/dl with key ../etc/x resolves to
        /// /tmp/etc/x, which lacks the /tmp/dl/ prefix and is skipped. The comparison is ordinal,
        /// so differences in letter case count.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder);
            if (!Path.EndsInDirectorySeparator(basePath))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }
    }
}
