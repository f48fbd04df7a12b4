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
    private readonly Func<SubmissionViewModel, Task> deleteAsync_;

    public SubmissionViewModel(Submission submission, Func<SubmissionViewModel, Task> delete)
    {
        Submission_ = submission;
        deleteAsync_ = delete;
    }

    private Submission Submission_ { get; }

    public string Id => Submission_.Id;

    public string Token => Submission_.Token;

    /// <summary>Where the shared result lives on the server.</summary>
    public string Link => Endpoints.Base + Endpoints.Share.DELETE_M_One(Submission_.Id);

    public string AutomationId => "submission-delete-" + Submission_.Id;

    public string CopyAutomationId => "submission-copy-" + Submission_.Id;

    public string KeptFormatted => Localizer.Instance.Format("SubmissionKept", Texts.Date(Submission_.KeepUntil));

    [ObservableProperty, System.Diagnostics.CodeAnalysis.SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0045:Use 'ObservablePropertyAttribute' on partial properties", Justification = "Avalonia XAML in this project uses observable source-generated properties.")]
    public partial bool Failed { get; set; }

    [RelayCommand]
    private Task Delete() => deleteAsync_(this);

    public void Refresh() => OnPropertyChanged(string.Empty);
}
