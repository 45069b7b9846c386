// Stand-in for the host game's bug reporting: the reporter prints the report where the game would
// send it to a server, and the saver serializes the loaded map.
using System.Text;
using Fennelia.Utilities;
using SongsOfConquest.Adventure.Map;
using UnityEngine;

namespace SongsOfConquest.Client.Menu.BugReporting {

    public interface IBugReporter {
        Promise BeginBugReport();
        void SetTitle(string title);
        void SetNotesAndReproductionSteps(string notes);
        void SetReportField(string name, string value);
        void AddAttachment(string name, BugReporter.AttachmentType type, byte[] data);
        Promise<bool> EndBugReport(bool includeScreenshot);
    }

    public class BugReporter : IBugReporter {
        public enum AttachmentType { Text, Save }

        public string Title { get; private set; }
        public string Notes { get; private set; }
        public Dictionary<string, string> Fields { get; } = new();
        public List<(string Name, AttachmentType Type, byte[] Data)> Attachments { get; } = new();
        public bool Sent { get; private set; }

        public Promise BeginBugReport() {
            (Title, Notes, Sent) = (null, null, false);
            Fields.Clear();
            Attachments.Clear();
            return new Promise(true);
        }

        public void SetTitle(string title) => Title = title;
        public void SetNotesAndReproductionSteps(string notes) => Notes = notes;
        public void SetReportField(string name, string value) => Fields[name] = value;
        public void AddAttachment(string name, AttachmentType type, byte[] data) => Attachments.Add((name, type, data));

        /// <summary>Prints the report; no screenshot is taken, as there is no renderer.</summary>
        public Promise<bool> EndBugReport(bool includeScreenshot) {
            Debug.Log($"Bug report sent: {Title}\n  Notes: {Notes}");
            foreach (var field in Fields) Debug.Log($"  {field.Key}: {field.Value}");
            foreach (var attachment in Attachments) {
                Debug.Log($"  Attachment {attachment.Name} ({attachment.Type}, {attachment.Data.Length} bytes)");
            }
            Sent = true;
            return new Promise<bool>(true);
        }
    }

}

namespace SongsOfConquest.Common.Gamestate {

    public interface IGameSaver { byte[] SerializeForBugreport(); }

    /// <summary>Saves the loaded map; with no map loaded there is nothing to save.</summary>
    public class GameSaver : IGameSaver {
        private readonly IJsonSerializer _json;
        private readonly GameMap _map;

        public GameSaver(IJsonSerializer json, GameMap map) {
            _json = json;
            _map = map;
        }

        public byte[] SerializeForBugreport() => _map == null ? null : Encoding.UTF8.GetBytes(_json.ToJson(_map));
    }

}
