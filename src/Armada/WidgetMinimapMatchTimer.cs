/*
 * Bottom-left observer widget that places a wooden backdrop under a minimap bound to the session.
 * SetTeam only forwards the team to the minimap.
 */
using Microsoft.Xna.Framework;
using NuclearWinter;
using NuclearWinter.UI;
using ArmadaData;
using NWFont = NuclearWinter.UI.UIFont;
using Armada.GUI.Core;
using Armada.GUI.Widgets;
using Armada.SessionUtil;

namespace Armada
{
	public class WidgetMinimapMatchTimer: AnimatedGroup
	{
		SessionManager _sessionManager;
		Minimap _minimap;

		public WidgetMinimapMatchTimer(NuclearWinter.UI.Screen screen, SessionManager sessionManager) : base(screen)
		{
			this._sessionManager = sessionManager;
			ArmadaImage woodbg = new ArmadaImage(screen, new DataTexture("atlas", "ui", "observer_woodmapbg"), true);
			woodbg.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0, 0, 350, 164);
			AddChild(woodbg);

			// The minimap is anchored slightly off the backdrop's bottom-left corner and is larger
			// than the backdrop.
			_minimap = new Minimap(screen, 3, AnchoredRect.CreateBottomLeftAnchored(-30, -10, 450, 300), 0);
			_minimap.SetSession(_sessionManager.Session);
			AddChild(_minimap);
		}

		public void SetTeam(int team)
		{
			_minimap.SetTeam(team);
		}
	}


}
