/*
 * Sets every tile of the square brush (size n gives a (2n+1) by (2n+1) square) to the target
 * elevation. The controller's SmoothTerrain turns that request into actions, which are applied
 * only when it returns at least one.
 */
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using static Armada.GUI.Screens.Editor.EditorActions;

namespace Armada.GUI.Screens.Editor
{
	public class TerraformTool : ElevationTool
	{
		public override void OnMouseDown(FPoint worldPos, int button)
		{
			Point2 center_tile = new Point2(worldPos);

			if (!this._world.IsInWorld(center_tile))
			{
				return;
			}

			Dictionary<Point2, int> new_elevations = new Dictionary<Point2, int>();

			for (int x = -Size; x <= Size; x++)
			{
				for (int z = -Size; z <= Size; z++)
				{
					Point2 pos = new Point2(x, z);

					new_elevations[center_tile + pos] = this._elevation;
				}
			}

			IEnumerable<Action> actions = this._controller.SmoothTerrain(new_elevations);

			if (actions.Count() > 0)
			{
				this._controller.Actions.ApplyCommand(actions);
			}
		}
	}
}
