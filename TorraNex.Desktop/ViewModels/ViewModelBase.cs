/*
 * Common base for view models, giving them the toolkit's property-change notification.
 */
namespace TorraNex.Desktop.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public abstract class ViewModelBase : ObservableObject { }
