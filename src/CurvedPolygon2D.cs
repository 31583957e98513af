/*
 * Turns the Path2D curve into a filled Polygon2D child, and optionally a collision shape, by
 * tessellating it on each redraw, in the editor and at runtime. _Ready creates a missing curve and
 * "Polygon" child; option setters queue a redraw, texture setters update the child only in the
 * editor. _Draw copies the points into both polygons.
 */
using Godot;
using System;

[Tool]
public partial class CurvedPolygon2D : Path2D
{
    private int _maxStages = 5;

    [Export(PropertyHint.Range, "1,10")]
    public int MaxStages 
    {
        get 
        {
            return _maxStages;
        }
        set
        {
            _maxStages = value;
            // Redraw so _Draw tessellates again with the new stage count.
            QueueRedraw();
        }
    }

    private float _toleranceDegrees = 4f;
    [Export(PropertyHint.Range, "1.0,30.0,0.1,degrees")]
    public float ToleranceDegrees 
    {
        get
        {
            return _toleranceDegrees;
        }
        set
        {
            _toleranceDegrees = value;
            QueueRedraw();
        }
    }

    private Texture2D _texture;
    [Export]
	private NodePath _collisionPolygon;
	[ExportGroup("Texture", "")]
    [Export]
    private Texture2D Texture 
    {
        get
        {
            return _texture;
        }
        set 
        {
            _texture = value;
            // Outside the editor the value reaches the child only when _Ready builds it.
            if (Engine.IsEditorHint() && Polygon != null)
            {
                Polygon.Texture = value;
            }
        }
    }
    private Vector2 _textureScale = new Vector2(1.0f, 1.0f);
    [Export(PropertyHint.Link)]
    private Vector2 TextureScale
    {
        get => _textureScale;
        set 
        {
            _textureScale = value;
            if (Engine.IsEditorHint() && Polygon != null)
            {
                // The child receives the reciprocal, so an exported scale of (2,2) becomes
                // (0.5,0.5) and shows the texture twice as large.
                Polygon.TextureScale = _textureScale.Inverse();
            }
        }
    }
    private float _textureRotation;
    [Export(PropertyHint.Range, "-360.0,360.0,0.1,or_less,or_greater,radians")]
    private float TextureRotation
    {
        get => _textureRotation;
        set
        {
            _textureRotation = value;

            if (Engine.IsEditorHint() && Polygon != null)
            {
                Polygon.TextureRotation = value;
            }
        }
    }

    private Polygon2D _polygon;
    public Polygon2D Polygon 
    {
        get
        {
            // Searches direct children, owned or not, and caches a hit; while none is found it
            // searches again on each call.
            if (_polygon == null)
            {
                _polygon = FindChild("Polygon", recursive: false, owned: false) as Polygon2D;
            }

            return _polygon;
        }
    }

    public Vector2[] RawVertices
    {
        // Uses one subdivision stage instead of MaxStages, so these points can be fewer than the
        // drawn ones.
        get => Curve.Tessellate(1, ToleranceDegrees);
    }

    public override void _Ready()
    {
        if (Curve == null)
        {
            Curve = new Curve2D();
        }

        // Only an owned child counts here, unlike in the Polygon getter.
        _polygon = FindChild("Polygon", recursive: false, owned: true) as Polygon2D;

        if (_polygon == null)
        {
            _polygon = new Polygon2D();
            _polygon.Texture = Texture;
            _polygon.TextureScale = TextureScale.Inverse();
            _polygon.TextureRotation = TextureRotation;
            _polygon.TextureFilter = TextureFilter;
            _polygon.UseParentMaterial = true;
            _polygon.Name = "Polygon";
            // Without an owner the child is not saved with the scene, so it is rebuilt on each
            // _Ready.
            AddChild(_polygon);
        }
    }

    public override void _Draw()
    {
        if (Curve != null)
        {
            var vertices = Curve.Tessellate(MaxStages, ToleranceDegrees);

            if (Polygon == null)
            {
                // The child may not exist yet; keep asking for draws until it does.
                QueueRedraw();
                return;
            }

            Polygon.Polygon = vertices;

            if (_collisionPolygon != null)
            {
                // Both failures are reported with GD.PushError so drawing carries on.
                try
                {
                    GetNode<CollisionPolygon2D>(_collisionPolygon).Polygon = vertices;
                }
                catch (System.InvalidCastException)
                {
                    GD.PushError("Collision Polygon attribute has to be a CollisionPolygon2D.");
                }
                catch (System.NullReferenceException)
                {
                    GD.PushError("Invalid reference to the Collision Polygon.");
                }
            }
        }
    }
    
}
