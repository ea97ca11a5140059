// Stand-in for the engine's message codec (namespace CommonNetwork), which cannot be had here.
// An object goes out as the full name of its class, then the fields that the class writes itself.
using System;
using CommonLang.IO;

namespace CommonNetwork
{
    public class MessageCodec
    {
        public void WriteExt(OutputStream output, IExternalizable value)
        {
            output.PutUTF(value != null ? value.GetType().FullName : null);
            if (value != null)
            {
                value.WriteExternal(output);
            }
        }

        /// <summary>
        /// Returns null for a null object; throws on a class that no loaded assembly holds.
        /// </summary>
        public IExternalizable ReadExt(InputStream input)
        {
            string tag = input.GetUTF();
            if (tag == null)
            {
                return null;
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(tag);
                if (type != null)
                {
                    IExternalizable value = (IExternalizable)Activator.CreateInstance(type);
                    value.ReadExternal(input);
                    return value;
                }
            }
            throw new InvalidOperationException("Unknown message class: " + tag);
        }
    }
}
