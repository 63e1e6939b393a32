using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorraNex.Core;
using TorraNex.Data;
using TorraNex.Desktop.Components;
using TorraNex.Desktop.Services;
using Microsoft.EntityFrameworkCore;
using Material.Icons;

namespace TorraNex.Desktop.Views
{
    public partial class InventoryView : UserControl
    {
        private static class InventoryViewBuilders
        {
            private const string RootName = "InvViewRoot";

            // Binds to a member of the view's own DataContext, found through the named root element.
            private static Binding CreateRootBinding(IServiceProvider serviceProvider, string path)
            {
                // The source is the root element itself, so the path must step through its
                // DataContext to reach the screen's model.
                var binding = new Binding("DataContext." + path)
                {
                    ElementName = RootName
                };

                // The name scope comes from the template's service provider so ElementName can
                // resolve the root from inside a grid cell. If there is no provider or scope, the
                // binding keeps no explicit scope.
                if (serviceProvider?.GetService(typeof(INameScope)) is INameScope nameScope)
                {
                    binding.NameScope = new WeakReference<INameScope?>(nameScope);
                }

                return binding;
            }

            public static object CreateTransferButton(IServiceProvider serviceProvider)
            {
                var button = new Button();

                button.Bind(ContentControl.ContentProperty, CreateRootBinding(serviceProvider, "TransferButtonText"));
                button.Bind(Button.CommandProperty, CreateRootBinding(serviceProvider, "TransferItemCommand"));
                // An empty binding passes the row's own item to the command as its parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Bind(ToolTip.TipProperty, CreateRootBinding(serviceProvider, "TransferToolTip"));

                button.Classes.Add("defaultOutlineButton");
                button.Classes.Add("invGridTransferCell");
                button.Padding = new Thickness(8, 6, 8, 6);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.VerticalAlignment = VerticalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                button.VerticalContentAlignment = VerticalAlignment.Center;

                // This binds to the row item, not the root, so the button shows only for eligible
                // items.
                button.Bind(Visual.IsVisibleProperty, new Binding("IsTransferable"));

                return button;
            }

            public static object CreateStatusTextBlock(IServiceProvider serviceProvider)
            {
                return BuildStatusTextBlock();
            }

            public static object CreateStatusTextBlockAlt(IServiceProvider serviceProvider)
            {
                return BuildStatusTextBlock();
            }

            /// <summary>
            /// A new TextBlock is built on every call because one control cannot sit in more than
            /// one cell.
            /// </summary>
            private static TextBlock BuildStatusTextBlock()
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                textBlock.FontWeight = FontWeight.Medium;
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return textBlock;
            }
        }
    }
}
