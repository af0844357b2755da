// Stand-in for the game's ZRoutedRpc: the routed RPC channel, present while a world is open.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}
