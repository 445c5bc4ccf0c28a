/*
 * Wraps one artifact record as a team's development key, and reports whether that key's private
 * and public files both exist on this machine. The name with "_DeviceKey" removed is used both for
 * display and for looking up the files.
 */
using Tallelor.Spark;
using Tallelor.Utility;
using Tallelor.System;
using System;
using System.IO;
using ArtifactDTO = Tallelor.Spark.DataTransferObjects.ArtifactDTO;
using Tallelor.Spark.DataTransferObjects;

namespace Tallelor.CustomerTools
{
    class KeyArtifactViewModel : ChildViewModelBase<SparkTeamViewModel>
    {
        public KeyArtifactViewModel(SparkTeamViewModel teamVM, ArtifactDTO dto) : base(teamVM)
        {
            Model = dto;
        }

        ArtifactDTO model;

        public ArtifactDTO Model { get => model; set => model = value; }

        public string ArtifactName => Model.ArtifactName;

        /// <summary>
        /// Removes every "_DeviceKey" in the name, not only a suffix. For example, "lab_DeviceKey"
        /// becomes "lab".
        /// </summary>
        public string DeviceKeyName => ArtifactName.Replace("_DeviceKey", "");

        public string ArtifactCreator => Model.ArtifactCreator;

        public bool IsLocal
        {
            // This checks the file system on every read, so the value changes as soon as files are
            // added or removed.
            get
            {
                var keyInfo = RemoteLinuxTools.GetKeyFileNames(model.ArtifactName.Replace("_DeviceKey", ""));
                return File.Exists(keyInfo.PrivateKeyPath) && File.Exists(keyInfo.PublicKeyPath);
            }
        }

        public override string ToString()
        {
            return $"{DeviceKeyName} ({IsLocal})";
        }
    }
}
