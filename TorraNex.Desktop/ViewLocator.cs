/*
 * Builds the view for any ViewModelBase by turning the view-model's full type name into a view
 * type name and creating that type with its parameterless constructor.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Desktop;

/// <summary>Shows a page view-model through its view: TorraNex.Desktop.ViewModels.XxxViewModel → TorraNex.Desktop.Views.XxxView.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        // Replace changes every "ViewModel" in the full name, so the namespace and the class name
        // both change.
        var name = param!.GetType().FullName!.Replace("ViewModel", "View");
        return Type.GetType(name) is { } type
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "Not found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
