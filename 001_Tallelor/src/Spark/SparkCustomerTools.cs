/*
 * Provisions displays into Spark and publishes packages to it. ProvisionDisplayInSpark logs the
 * shared team client in and finds the team by ID prefix. It then starts a local runtime holding a
 * service client for the display's port 5002, reads the device identity, subscribes the display to
 * the package's channel and registers its key under the team's release device group, shutting the
 * runtime down on each return after it starts. UpdateVersion picks the next container version from
 * the containers already on a channel. UploadToSpark stages the package with a release JSON in a
 * temp folder and uploads it as a container.
 */
using Tallelor.ServiceFramework;
using Tallelor.Services.Spark;
using Tallelor.Spark.Client;
using Tallelor.Spark.DataTransferObjects;
using Tallelor.System;
using Tallelor.System.Hardware;
using System;
using System.IO;
using System.Linq;

namespace Tallelor.Spark
{
  public static class SparkCustomerTools
  {
    public static bool ProvisionDisplayInSpark(ITargetConnectionInfo connectionInfo,
                                               SparkConnectionInfo sparkInfo,
                                               SparkSubscriptionRequest subscriptionInfo,
                                               IProgress<string> progress,
                                               string deviceDescription = null)
    {
      sparkInfo.LoginToTeamClient();

      TeamDTOCollection teams = SparkTeamClient.SharedSparkClient.GetTeams();

      // Matches on a prefix of the team GUID's string form, which Guid.ToString writes in
      // lowercase with hyphens, so an uppercase ID finds nothing; the first match wins, and an
      // empty TeamId matches any team.
      TeamDTO team = teams.FirstOrDefault(x => x.TeamID.ToString().StartsWith(subscriptionInfo.TeamId));

      if (team == null)
      {
        progress.Report($"Unknown team ID: {subscriptionInfo.TeamId}");
        return false;
      }

      var client = CreateClient(connectionInfo.HostName);

      // Asks the display's Spark service for its identity and keys; a null reply is treated as no
      // Spark service running there.
      var info = client.GetSparkSubscription(3000);

      if (info == null)
      {
        progress.Report("Spark Service was unable to provision the display.");
        progress.Report("Please verify you are running the Installer UI or an Application which includes Spark Services.");
        // This exit is outside the try/finally below, so the runtime started in CreateClient has
        // to be stopped here by hand.
        client.CurrentRuntime.RequestShutdown();
        client.CurrentRuntime.WaitForShutdown();
        return false;
      }

      // The channel name joins package and application ID, e.g. package "Kiosk" with ID "42" gives
      // "Kiosk (42)".
      var subscription = new SparkSubscription() { DeviceId = info.DeviceId, SubscriptionUrl = sparkInfo.Url, ChannelName = CreateChannelName(subscriptionInfo.PackageName, subscriptionInfo.ApplicationId), ReleaseName = subscriptionInfo.PackageName };

      progress.Report($"Subscribing Display To Spark Channel.");

      client.SetSparkSubscription(subscription, int.MaxValue);

      // Read again so the provisioning below uses the display's state after subscribing; if
      // that read gets no answer, the first one serves, as subscribing keeps the device's identity.
      info = client.GetSparkSubscription(3000) ?? info;

      progress.Report($"Provisioning Display {info.DeviceId} for Channel:{CreateChannelName(subscriptionInfo.PackageName, subscriptionInfo.ApplicationId)}");

      try
      {
        var request = new DeviceDTO
        {
          DeviceID = Guid.Parse(info.DeviceId),
          GroopID = team.ReleaseDeviceGroup,
          Description = string.IsNullOrEmpty(deviceDescription) ? $"Device ({info.DeviceId.ToString().Substring(0, 8)})" : deviceDescription,
          PartNumber = info.PartNumber,
          SerialNumber = info.SerialNumber,
          Key = info.DeviceKey,
          UpdateKey = true
        };

        progress.Report($"Sending Public Key to Spark KeyStore");
        var result = SparkTeamClient.SharedSparkClient.ProvisionDevice(request);
        // ProvisionDevice returns JSON text, which is parsed back only to report the group the
        // device landed in.
        var resultDTO = Tallelor.Utility.JsonUtility.Deserialize<DeviceDTO>(result);

        progress.Report($"Device Provisioned to Group - {resultDTO.GroopName}");
      }
      catch (Exception X)
      {
        progress.Report($"Provisioning Failed With Error: {X.Message}");
        return false;
      }
      finally
      {
        // Runs on success and on failure, so the runtime is stopped on both remaining exits.
        client.CurrentRuntime.RequestShutdown();
        client.CurrentRuntime.WaitForShutdown();
      }

      return true;
    }

    public static bool UploadToSpark(Installer.PackageInformation packageInfo, ReleaseDTO uploadInfo, TeamDTO team, IProgress<string> progress)
    {
      // e.g. release "Kiosk" with version "1.2.5" gives the container name "Kiosk 1.2.5".
      uploadInfo.ContainerName = uploadInfo.ReleaseName + " " + uploadInfo.ContainerVersion;

      //build spark container from package
      string uploadFilePath = packageInfo.GetOutputFullPath();
      string filename = Path.GetFileName(uploadFilePath);
      //create upload staging folder for container and copy file
      string tempDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      string finalPath = Path.Combine(tempDirPath, filename);

      Directory.CreateDirectory(tempDirPath);
      File.Copy(uploadFilePath, finalPath);

      //create release file in upload staging folder
      string releaseCommitJson = Tallelor.Utility.JsonUtility.Serialize(uploadInfo);
      string jsonPath = Path.Combine(tempDirPath, "SparkUpload.release.json");

      File.WriteAllText(jsonPath, releaseCommitJson);

      //start upload object
      var sparkUploadProgress = new Progress<SparkUploadStatusInfo>((SparkUploadStatusInfo progressInfo) =>
      {
        // Percentages strictly between 0 and 100 are shown with the description; 0 and 100 show
        // only the title text, or an empty line if it is null.
        if (progressInfo.Percent > 0 && progressInfo.Percent < 100)
          progress.Report($"{progressInfo.Description} {(progressInfo.Percent).ToString()}% Complete");
        else
          progress.Report($"{progressInfo.TitleText ?? ""}");
      });

      // ContainerVersion feeds both this call and the container name built above, so it must be
      // final before this method is called.
      var container = SparkTeamClient.SharedSparkClient.CreateContainerData(tempDirPath, new string[] { jsonPath }, uploadInfo.ContainerVersion);
      SparkTeamClient.SharedSparkClient.UploadContainer(container, team, sparkUploadProgress);

      // Returns true whenever it gets this far; failures arrive as exceptions from the file or
      // client calls.
      return true;
    }

    private static SparkServiceClient CreateClient(string hostName)
    {
      var config = new ServiceConfiguration() { ServiceName = "SparkService", ConnectionAddress = $"tcp://{hostName}:5002" };
      var client = new SparkServiceClient(config);

      // Starts a local runtime hosting the client; whoever gets the client must request shutdown
      // and wait on client.CurrentRuntime when done.
      TallelorRuntime.CreateBuilder().AddClients(client).StartLocalRuntime();

      return client;
    }

    public static ReleaseDTO UpdateVersion(Installer.PackageInformation packageInfo, TeamDTO team, ReleaseDTO uploadInfo)
    {
      //query current version on spark
      ContainerSearchResultsDTO containers = SparkTeamClient.SharedSparkClient.GetTeamContainers(team.TeamID.ToString(), uploadInfo.ChannelName, 0);

      if (containers.Count > 0)
      {
        // Sorting compares Version objects, so "1.10" ranks above "1.9"; a version string that
        // Version cannot parse throws here.
        containers.Containers.Sort((ContainerDTO container1, ContainerDTO container2) => new Version(container1.ContainerVersion).CompareTo(new Version(container2.ContainerVersion)));
        ContainerDTO latestContainer = containers.Containers.Last();
        Version containerVersion = new Version(latestContainer.ContainerVersion);

        if (containerVersion.Build > -1) //increment build number if it's there
          uploadInfo.ContainerVersion = $"{containerVersion.Major}.{containerVersion.Minor}.{containerVersion.Build + 1}";
        else if (containerVersion.Minor > -1) //otherwise increment minor number
          uploadInfo.ContainerVersion = $"{containerVersion.Major}.{containerVersion.Minor + 1}";
      }

      return uploadInfo;
    }

    internal static string CreateChannelName(string packageName, string applicationId) => $"{packageName} ({applicationId})";
  }
}
