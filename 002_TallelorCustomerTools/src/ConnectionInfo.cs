/*
 * Holds one target connection's settings as a bindable view model: host, port, user, key file,
 * description, platform and a Spark team with its key. Most setters raise property-change
 * notifications so bound views refresh. The selected team and key are not stored as objects; each
 * read looks them up by TeamID and TeamKey in the team list reached through the parent chain, and
 * they are kept out of JSON so only the ID and key name are saved. PlatformDescription and the
 * family and qualifier pair are kept in step through HardwareInfo lookups.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

using Newtonsoft.Json;

using Tallelor.System;
using Tallelor.System.Hardware;
using Tallelor.Utility;

namespace Tallelor.CustomerTools;



class ConnectionInfo : ChildViewModelBase<ConnectionsViewModel>, ITargetConnectionInfo
{
    #region Properties

    #region Common Properties

    string description;

    public string Description
    {
        get => description;
        set
        {
            description = value;

            OnPropertyChanged(nameof(Description));
        }
    }

    string? qualifier;

    public string? PlatformQualifier
    {
        get => qualifier;
        // This setter raises no change notification; the PlatformDescription setter raises its own
        // after assigning this value.
        set => qualifier = value;
    }

    string hostName;

    public string HostName
    {
        get => hostName;
        set
        {
            hostName = value;

            OnPropertyChanged(nameof(HostName));
        }
    }

    int port;

    public int SystemServicePort
    {
        get => port;
        set
        {
            port = value;

            OnPropertyChanged(nameof(SystemServicePort));
        }
    }

    string userName;

    public string UserName
    {
        get => userName;
        set
        {
            userName = value;

            OnPropertyChanged(nameof(UserName));
        }
    }

    string privateKeyFile;

    public string PrivateKeyFile
    {
        get => privateKeyFile;
        set
        {
            privateKeyFile = value;

            OnPropertyChanged(nameof(PrivateKeyFile));
        }
    }

    #endregion

    #region Local Properties

    PlatformFamily family;

    #endregion

    #region Spark Properties

    Guid teamID;

    public Guid TeamID
    {
        get => teamID;
        set
        {
            teamID = value;

            OnPropertyChanged(nameof(TeamID));
        }
    }

    string teamKey;

    public string TeamKey
    {
        get => teamKey;
        set
        {
            teamKey = value;

            OnPropertyChanged(nameof(TeamKey));
        }
    }

    [JsonIgnore]
    public KeyArtifactViewModel? SelectedKey
    {
        // Yields null when no team is selected or no key in that team has a DeviceKeyName equal to
        // TeamKey.
        get => SelectedTeam?.DevelopmentKeys
                            .FirstOrDefault(x => x.DeviceKeyName == TeamKey);

        set
        {
            // Assigning null leaves TeamKey unchanged, but the notification still fires so the
            // view re-reads the getter.
            if (value != null)
                TeamKey = value?.DeviceKeyName;

            OnPropertyChanged(nameof(SelectedKey));
        }
    }

    [JsonIgnore]
    public SparkTeamViewModel? SelectedTeam
    {
        // Team IDs are held as strings, so each is parsed to a Guid and compared with the stored
        // TeamID; no match gives null.
        get => TeamsList.FirstOrDefault(x => Guid.Parse(x.TeamID) == TeamID);

        set
        {
            // Null stores Guid.Empty, which the getter then matches against the parsed team IDs.
            TeamID = value == null ? Guid.Empty : Guid.Parse(value.TeamID);

            OnPropertyChanged(nameof(SelectedTeam));
        }
    }

    [JsonIgnore]
    public ObservableCollection<SparkTeamViewModel> TeamsList => ParentViewModel.ParentViewModel.TeamsViewModel.Teams;

    #endregion

    #endregion

    #region Methods

    /// <summary>
	/// Provides human readable info on the current connection.
	/// </summary>
	public override string ToString()
    {
        return Description ?? string.Empty;
    }

    #region Local Members

    internal string? GetReleaseName()
    {
        // Returns the name of the stored PlatformFamily enum member as text.
        return family.ToString();
    }


    #endregion


    #region Spark Members

    internal void RemoveTeam()
    {
        // The TeamID setter announces only TeamID, so the SelectedTeam change is raised explicitly
        // below.
        TeamID = Guid.Empty;

        OnPropertyChanged(nameof(SelectedTeam));
    }

    #endregion

    #endregion

    #region ITargetConnectionInfo Implementation

    public string PlatformDescription
    {
        // Null when HardwareInfo has no entry for this family and qualifier pair.
        get => HardwareInfo.GetHardwareInfo(PlatformFamily, PlatformQualifier)?.PlatformDescription;

        set
        {
            if (value == null) return;

            // An unrecognised description leaves the family and qualifier as they were, yet the
            // change is still announced.
            var platformInfo = HardwareInfo.GetHardwareInfoByDescription(value);

            if (platformInfo != null)
            {
                PlatformFamily = platformInfo.PlatformFamily;
                PlatformQualifier = platformInfo.PlatformQualifier;
            }

            OnPropertyChanged(nameof(PlatformDescription));
        }
    }

    public PlatformFamily PlatformFamily
    {
        get => family;
        set
        {
            // Assigning PlatformFamily.Any is ignored and keeps the previous family; no
            // notification is raised either way.
            if (value != PlatformFamily.Any)
            {
                family = value;
            }
        }
    }

    [JsonIgnore]
    public string ConnectionAddress => $"tcp://{HostName}:{SystemServicePort}";

    #endregion

    #region Commands

    public async void SelectKeyFile()
    {
        /*
         * Prompt for the key file. 
         */

        var path = await ParentViewModel.ParentViewModel.FileLocatorAsync("Select Key File", "", "SSH Private Keys", PrivateKeyFile);

        // A null path from the locator keeps the current key file.
        if (path != null)
        {
            PrivateKeyFile = path;
        }
    }

    #endregion


    public ConnectionInfo(ConnectionsViewModel parentViewModel) : base(parentViewModel)
    {
    }
}
