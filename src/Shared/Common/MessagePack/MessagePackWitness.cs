using PolyType;

namespace Shared.Common.MessagePack;

[GenerateShapeFor<string>]
public partial class MessagePackWitness;
