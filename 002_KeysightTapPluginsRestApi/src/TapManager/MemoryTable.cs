/*
 * Keeps sessions and images in memory, keyed by their Id, and mirrors the image set to an
 * Images.json file beside the assembly. Construction reloads any saved images, and every AddImage
 * rewrites the whole file. Sessions are never written out and are lost when the process ends.
 * Lookups by id return null for unknown images or sessions, while the session image and URL
 * getters expect the id to exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTap;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;

namespace Keysight.Tap.Plugins.RestApi.TapManager
{
    internal class MemoryTable : ISessionImageTable
    {
        private Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private Dictionary<string, Image> Images = new Dictionary<string, Image>();
        
        private string ImagesJsonFile { get; } = Path.Combine(Path.GetDirectoryName(typeof(MemoryTable).
            Assembly.Location), "Images.json");

        public MemoryTable()
        {
            List<Image> images = new List<Image>();
            if (File.Exists(ImagesJsonFile))
            {
                ReadFromJsonFile(ImagesJsonFile, ref images);
                foreach (Image image in images)
                {
                    // AddImage rewrites the file once per loaded image, so loading n images writes
                    // it n times.
                    AddImage(image);
                }
            }
        }

        private static readonly JsonSerializer serializer = new JsonSerializer();
        
        private static void WriteToJsonFile(string filePath, List<Image> images, bool append = false)
        {
            TextWriter writer = null;
            try
            {
                DataObject dataObject = new DArray();
                AdapterEngine.Reflect(ref dataObject,images);
                
                var contentsToWriteToFile = serializer.Serialize(dataObject);
                // append is false in every call made here, so the file is overwritten with the
                // full current image list.
                writer = new StreamWriter(filePath, append);
                writer.Write(contentsToWriteToFile);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }
        
        private static void ReadFromJsonFile(string filePath, ref List<Image> images)
        {
            TextReader reader = null;
            try
            {
                reader = new StreamReader(filePath);
                var fileContents = reader.ReadToEnd();
                AdapterEngine.ReflectBack( serializer.Deserialize(fileContents), ref images);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        private void Persist()
        {
            WriteToJsonFile(ImagesJsonFile, Images.Values.ToList());
        }
        public void AddImage(Image image)
        {
            // Dictionary.Add throws on a repeated Id; since Id hashes only the packages, two
            // images with the same packages but different repositories cannot both be stored.
            Images.Add(image.Id, image);
            Persist();
        }

        public void AddSession(Session session)
        {
            Sessions.Add(session.Id, session);
        }

        public List<string> GetPorts()
        {
            // Returns one entry per session, so a port shared by several sessions appears more
            // than once.
            return Sessions.Select(s => s.Value.Port).ToList();
        }

        public List<string> GetSessionIds()
        {
            return Sessions.Keys.ToList();
        }

        public Image GetImage(string imageId)
        {
            if (!Images.ContainsKey(imageId))
                return null;

            return Images[imageId];
        }

        public List<Image> GetImages()
        {
            return Images.Values.ToList();
        }

        public Session GetSession(string sessionId)
        {
            if (!Sessions.ContainsKey(sessionId))
                return null;
            
            return Sessions[sessionId];
        }

        public Image GetSessionImage(string sessionId)
        {
            // Unlike GetSession, an unknown id throws KeyNotFoundException here instead of
            // returning null.
            return Sessions[sessionId].Image;
        }

        public string GetSessionUrl(string sessionId)
        {
            return Sessions[sessionId].Url;
        }

        public void RemoveSession(string sessionID)
        {
            // Removing an unknown id does nothing.
            Sessions.Remove(sessionID);
        }
    }
}
