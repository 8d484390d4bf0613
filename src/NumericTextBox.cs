using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace DuplicatePhotoRemover
{
    /// <summary>
    /// A TextBox that takes digits only.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
            base.OnPreviewTextInput(e);
        }
    }
}
