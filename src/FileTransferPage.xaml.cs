/*
 * Shows the names of the entries at the file-system service's current path, together with that
 * path, for the remote ID given to the constructor, and reloads the listing each time the page
 * appears.
 */
namespace BrivoZo;

using System;
using System.IO;
using System.Linq;
using Microsoft.Maui.Controls;


public partial class FileTransferPage : ContentPage
{
    readonly IFileSystemService fileSystemService;

    string RemoteID = "";
    public FileTransferPage(string _remote_id, IFileSystemService service)
    {
        InitializeComponent();
        RemoteID = _remote_id;
        fileSystemService = service;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var publicStorage = fileSystemService.GetCurrentPathContents();
        var dirs = publicStorage.Directories;
        var files = publicStorage.Files;

        LocalPathLabel.Text = fileSystemService.CurrentPath;

        // Directory names come first and file names after them, reduced to their last path
        // segment, so the view holds no full paths.
        LocalFilesView.ItemsSource = dirs.Select(d => Path.GetFileName(d))
                           .Concat(files.Select(f => Path.GetFileName(f)))
                           .ToList(); 
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    private void OnSendClicked(object sender, EventArgs e)
    {
    }

    private void OnReceiveClicked(object sender, EventArgs e)
    {
    }


}
