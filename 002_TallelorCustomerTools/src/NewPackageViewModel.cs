/*
 * Lets the user start a package: SelectedType holds the type chosen from FileList, Next opens a
 * popup asking for a name, and accepting it asks the parent for a folder and calls CreatePackage.
 * CreatePackage writes the new file there with default settings and hands its path to the parent
 * to open.
 */
using System.IO;
using Tallelor.CustomerTools.Views;
using Tallelor.Installer;
using Tallelor.Utility;

namespace Tallelor.CustomerTools
{
    /// <summary>
    /// New package: pick a type, then a name and a folder; the new *.PackageInfo.json is written and opened.
    /// </summary>
    internal class NewPackageViewModel : ChildViewModelBase<MainViewModel>
    {
        public NewPackageViewModel(MainViewModel parentViewModel) : base(parentViewModel)
        {
        }

        public ApplicationType[] FileList { get; } = { ApplicationType.Dotnet, ApplicationType.Cpp, ApplicationType.Script };
        public ApplicationType SelectedType { get; set; } = ApplicationType.Dotnet;
        internal NewItemView NameView { get; private set; }

        internal void Next()
        {
            var vm = new NewItemViewModel { Title = "New Package", Label = "Package Name:", Hint = $"A {SelectedType} package" };
            NameView = new NewItemView { DataContext = vm };
            vm.ItemCancelled = () => ParentViewModel.Popup.DismissPopup(NameView);
            vm.ItemAccepted = async () =>
            {
                // A blank name stops here, so no folder is asked for and nothing is written.
                if (string.IsNullOrWhiteSpace(vm.ItemText))
                    return;
                var folder = await ParentViewModel.FolderLocatorAsync("Pick the Package Folder");
                // With no folder chosen, the package is not created.
                if (folder != null)
                    CreatePackage(folder);
            };
            ParentViewModel.Popup.ShowPopup(NameView);
        }

        /// <summary>
        /// Writes the file as the editor will save it, so a package just created shows no unsaved changes.
        /// </summary>
        internal void CreatePackage(string folder)
        {
            // Reads the name back from the popup, so NameView must already be set by Next; the
            // same text becomes PackageName, ExecCommand and the file name.
            var name = ((NewItemViewModel)NameView.DataContext).ItemText;
            var info = new PackageInformation
            {
                PackageName = name,
                ExecCommand = name,
                ApplicationType = SelectedType,
                ApplicationVersion = "1.0.0",
                PackageApplicationFolder = "bin",
                PackageOutputDirectory = "Package",
                Version = VersionUtility.GetAppVersionString(),
                StoryboardInfo = new StoryboardInformation(),
                DotNetInfo = new DotNetInformation(),
                CppInfo = new CppInformation(),
            };
            // Example: name Demo in folder /work gives /work/Demo.PackageInfo.json; WriteAllText
            // replaces a file already there.
            var path = Path.Combine(folder, name + ".PackageInfo.json");
            File.WriteAllText(path, JsonUtility.Serialize(info));
            ParentViewModel.OpenProject(path);
        }
    }
}
