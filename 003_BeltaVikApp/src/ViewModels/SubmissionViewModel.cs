/*
 * Wraps one stored diagnosis so a list view can show its identifiers, a server link built from its
 * Id and the date it is kept until. Deletion is handed back to the owner through the callback
 * given at construction. The owner also sets the Failed flag, which the view can bind to.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeltaVik.App.Services;
using BeltaVik.Core.History;
using BeltaVik.Shared;

namespace BeltaVik.App.ViewModels;

/// <summary>One locally kept diagnosis with its copyable link and deletion request.</summary>
public partial class SubmissionViewModel : ObservableObject
{
    /// <summary>
    /// Supplied by the owner, which decides how the entry is removed.
    /// </summary>
    private readonly Func<SubmissionViewModel, Task> deleteAsync;

    public SubmissionViewModel(Submission submission, Func<SubmissionViewModel, Task> delete)
    {
        Submission = submission;
        deleteAsync = delete;
    }

    /// <summary>
    /// Kept private, so the view sees only the projections below.
    /// </summary>
    private Submission Submission { get; }

    public string Id => Submission.Id;

    public string Token => Submission.Token;

    /// <summary>Where the shared result lives on the server.</summary>
    public string Link => Endpoints.Base + Endpoints.Share.DELETE_M_One(Submission.Id);

    public string AutomationId => "submission-delete-" + Submission.Id;

    public string CopyAutomationId => "submission-copy-" + Submission.Id;

    /// <summary>
    /// KeepUntil is formatted by Texts.Date and then placed into the localized "SubmissionKept"
    /// text.
    /// </summary>
    public string KeptFormatted => Localizer.Instance.Format("SubmissionKept", Texts.Date(Submission.KeepUntil));

    [ObservableProperty, System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    public partial bool Failed { get; set; }

    [RelayCommand]
    private Task Delete() => deleteAsync(this);

    /// <summary>
    /// Raises change for all properties so the date text and other localized strings are read
    /// again.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
