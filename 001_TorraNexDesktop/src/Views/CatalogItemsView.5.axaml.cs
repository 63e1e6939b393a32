using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorraNex.Desktop.Views
{
    public partial class CatalogItemsView : UserControl
    {
        /// <summary>
        /// Builds a one-line text cell; the text binds to "Name" on the cell's data context, so
        /// each row item needs that property.
        /// </summary>
        private static Control BuildTrimmedTextCell()
        {
            var textBlock = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        }
    }
}
