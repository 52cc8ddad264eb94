/*
 * Presents a drag data object that builds its file list only on the first request for file data.
 * Other formats live in a separate store that is always present, which also receives every SetData
 * call.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelmeNo
{
    // A drop payload gathered only when the target actually reads it.
    internal sealed class DeferredFiles : IDataObject
    {
        /// <summary>
        /// The default Lazy mode runs the factory at most once. If the factory throws, Lazy caches
        /// the exception and every later file read rethrows it.
        /// </summary>
        private readonly Lazy<DataObject> files;

        public Exception Failure { get; private set; }

        /// <summary>
        /// This stays false after a failed build, because IsValueCreated is set only on success. In
        /// that case, check Failure.
        /// </summary>
        public bool Requested { get { return files.IsValueCreated; } }

        public DeferredFiles(Func<DataObject> create)
        {
            files = new Lazy<DataObject>(delegate
            {
                try
                {
                    return create();
                }
                catch (Exception error)
                {
                    Failure = error;
                    throw;
                }
            });
            // This tells the target, through the shell's preferred-effect format stored as a
            // four-byte integer stream, to move rather than copy.
            feedback.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Move)));
        }

        private static bool IsFileFormat(string format)
        {
            return format == DataFormats.FileDrop || format == "Shell IDList Array";
        }

        public object GetData(string format, bool convert)
        {
            // Stored formats are served first without building the file list. Unknown formats
            // yield null.
            if (feedback.GetDataPresent(format, false))
                return feedback.GetData(format, false);
            return IsFileFormat(format) ? files.Value.GetData(format, convert) : null;
        }

        public object GetData(string format) { return GetData(format, true); }

        public object GetData(Type type) { return GetData(type.FullName); }

        public bool GetDataPresent(string format, bool convert)
        {
            // File formats are reported present without running the factory.
            return IsFileFormat(format) || feedback.GetDataPresent(format, convert);
        }

        public bool GetDataPresent(string format) { return GetDataPresent(format, true); }

        public bool GetDataPresent(Type type) { return GetDataPresent(type.FullName); }

        public string[] GetFormats(bool convert)
        {
            return new[] { DataFormats.FileDrop, "Shell IDList Array" }
                .Concat(feedback.GetFormats(convert)).ToArray();
        }

        public string[] GetFormats() { return GetFormats(true); }

        /// <summary>
        /// Field initialisers run before the constructor body, so this field is ready there.
        /// </summary>
        private readonly DataObject feedback = new DataObject();

        public void SetData(string format, object data, bool convert) { feedback.SetData(format, data, convert); }

        public void SetData(string format, object data) { feedback.SetData(format, data); }

        public void SetData(Type type, object data) { feedback.SetData(type, data); }

        public void SetData(object data) { feedback.SetData(data); }
    }
}
