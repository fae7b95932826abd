// Stand-in for DG.Tweening (DOTween): the game imports the namespace in two files but starts no tween, so only the namespace is given.
namespace DG.Tweening
{
    public static class DOTween
    {
    }
}
