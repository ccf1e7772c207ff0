// Stand-in for Rewired, the game's input library: the players whose input can be paused.
using System.Collections.Generic;

namespace Rewired
{
    public class Player
    {
        public bool isPlaying { get; set; } = true;
    }

    public static class ReInput
    {
        public static bool isReady { get; set; }
        public static PlayerHelper players { get; } = new();

        public sealed class PlayerHelper
        {
            private readonly List<Player> _players = new();

            public int playerCount => _players.Count;
            public Player GetPlayer(int playerId) => _players[playerId];

            /// <summary>The host's part: a player the game has.</summary>
            public void Add(Player player) => _players.Add(player);
        }
    }
}
