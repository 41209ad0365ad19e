using System;
using System.IO;
using System.Text;

namespace talvivia.delta4n.gui {
    /// <summary>
    /// Collects what the Python engine prints, until cleared.
    /// </summary>
    public class PyOutputStream: MemoryStream {

        public void Clear() {
            SetLength(0);
        }

        public String ReadAllAsString() {
            return Encoding.UTF8.GetString(ToArray());
        }
    }
}
