// Stand-in for the game engine's zone types (CommonAI.Zone), which cannot be had here:
// only what the replay library calls. Each event class writes and reads its own fields.
using CommonLang.IO;
using CommonNetwork;

namespace CommonAI.Zone
{
    public abstract class Event : IExternalizable
    {
        public abstract void WriteExternal(OutputStream output);
        public abstract void ReadExternal(InputStream input);
    }

    public abstract class BattleMessage : Event
    {
        public virtual void BeforeWrite(TemplateManager templates)
        {
        }

        public virtual void EndRead(TemplateManager templates)
        {
        }
    }

    public class TemplateManager
    {
        public string ResourceVersion { get; set; }

        public static class Factory
        {
            public static readonly MessageCodec MessageCodec = new MessageCodec();
        }
    }
}
