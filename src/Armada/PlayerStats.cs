/*
 * Plain holder for a player's name, rank, score and a three-entry Details array.
 */
namespace Armada
{
	public class PlayerStats
	{
		public string Name;
		public int Rank;
		public int Score;
		public int[] Details = new int[3];
	}
}
