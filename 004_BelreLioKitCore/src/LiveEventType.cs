/*
 * Event kinds. The simulator emits all except Subscribe, and Gift is the only one that skips
 * OnFree.
 */
namespace BelreLio.Kit.Core
{
    public enum LiveEventType { Gift, Chat, Like, Follow, Share, Member, Subscribe }
}
