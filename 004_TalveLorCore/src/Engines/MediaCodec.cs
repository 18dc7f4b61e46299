/*
 * Names a codec, labelling an unnamed one by its identifier's first eight characters.
 */
namespace TalveLor.Core.Engines
{
    public sealed record MediaCodec(string Guid, string Name, bool Usable = true)
    {
        public bool Known => Name.Length > 0;
        public string Display => Known ? Name : $"알 수 없는 코덱 ({Guid[..8]}…)";
    }
}
