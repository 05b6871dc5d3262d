using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renremex.Tests
{
    public class EditingTests
    {
        [Fact]
        public void OpensThePictureGivenAtStart()
        {
            string path = Ui.Picture("start.png", 640, 400);
            using (var editor = new Editor(path))
            {
                Assert.Equal(640, editor.Doc.Width);
                Assert.Equal("start", editor.Doc.Title);
            }
        }

        [Fact]
        public void BlankCanvasHasTheAskedSize()
        {
            using (var editor = new Editor())
            {
                Ui.Answer(Ui.Numbers(300, 200));
                editor.Call("NewBlank");
                Assert.Equal(new Size(300, 200), editor.Doc.Image.Size);
                Assert.Equal(Color.White.ToArgb(), editor.Doc.Image.GetPixel(150, 100).ToArgb());
            }
        }
    }
}
