namespace Armada.GUI.Screens.Editor
{
    using ArmadaData;
    using Microsoft.Xna.Framework.Input;

#if false // repeats ToolType.cs, which is built
    public enum ToolType { Paintbrush, EntityBrush, Elevation, Terraform, EntitySelect, Marquee, ParticleBrush }
#endif

    /// <summary>
    /// Each tool is a single shared static instance, so its state persists when switching away and
    /// back.
    /// </summary>
    public struct Tools
    {
        public static PaintbrushTool Paintbrush = new PaintbrushTool();
        public static EntityBrushTool EntityBrush = new EntityBrushTool();
        public static ElevationTool ElevationTool = new ElevationTool();
        public static TerraformTool TerraformTool = new TerraformTool();
        public static EntitySelectTool SelectTool = new EntitySelectTool();
        public static MarqueeTool MarqueeTool = new MarqueeTool();
        public static ParticleBrushTool ParticleBrush = new ParticleBrushTool();

        public static EditorTool FromType(ToolType type)
        {
            switch (type)
            {
                case ToolType.Paintbrush:
                // Unknown types fall back to the paintbrush.
                default:
                    return Paintbrush;

                case ToolType.EntityBrush:
                    return EntityBrush;

                case ToolType.Elevation:
                    return ElevationTool;

                case ToolType.Terraform:
                    return TerraformTool;

                case ToolType.EntitySelect:
                    return SelectTool;

                case ToolType.Marquee:
                    return MarqueeTool;

                case ToolType.ParticleBrush:
                    return ParticleBrush;
            }
        }
    }

    public class EditorTool
    {
        protected EditorController _controller;
        protected World _world;

        protected BaseData _data;
        protected int _elevation;
        /// <summary>
        /// -1 means no faction until a team is chosen.
        /// </summary>
        protected int _factionIndex = -1;
        protected int _height;

        public int Size { get; protected set; }

        public virtual bool CanCopy { get { return false; } }
        public virtual bool UsesFactionIndex { get { return false; } }
        public virtual bool UsesElevation { get { return false; } }
        public virtual bool CanDrag { get { return false; } }
        public virtual bool DrawTileHighlight { get { return false; } }

        public EditorTool()
        {
        }

        public void SetWorld(World world)
        {
            _world = world;
        }

        public void SetController(EditorController controller)
        {
            _controller = controller;
        }

        public void SetFactionIndex(int index)
        {
            _factionIndex = index;
            // Re-selection through the controller rebuilds the tool's preview for the new team or
            // height. This assumes this tool is the current one.
            _controller.CurrentTool.OnToolSelected();
        }

        public void SetHeight(int height)
        {
            _height = height;
            _controller.CurrentTool.OnToolSelected();
        }

        public void SetElevation(int elevation)
        {
            _elevation = elevation;
        }

        public virtual void SetData(BaseData data)
        {
            _data = data;
        }

        public virtual BaseData GetData()
        {
            return _data;
        }

        public virtual void SetSize(int newSize)
        {
            Size = newSize;
        }

        public virtual void Update(FInt dt)
        {
        }

        public virtual void OnToolSelected()
        {
        }

        public virtual void OnToolDeselected()
        {
        }

        /// <summary>
        /// Callers pass the world position, not a grid position, despite the parameter name.
        /// </summary>
        public virtual void OnMouseDown(FPoint gridPos, int button)
        {
        }

        public virtual void OnMouseUp(FPoint gridPos, int button)
        {
        }

        public virtual void OnMouseHover(FPoint worldPos)
        {
        }

        public virtual void OnMouseDrag(FPoint gridPos, int button)
        {
        }

        public virtual void OnKeyPress(Keys key)
        {
        }
    }
}
