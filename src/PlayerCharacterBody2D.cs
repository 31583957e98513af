/*
 * Controls a 2D platformer player in Godot. The physics step handles gravity, buffered and
 * coyote-timed multi-jumps, horizontal movement and facing. The per-frame step handles the fall
 * squash, blinking, the leg-stepping animation and elapsed time. _OnDeathBodyEntered calls Reset,
 * which returns the player to the last safe floor position, spends a life and redraws the hearts.
 * Touching EndArea or running out of lives shows an endcard, after which releasing "ok" loads the
 * main menu.
 */
using Godot;
using System;

public partial class PlayerCharacterBody2D : CharacterBody2D
{
	public const float Speed = 320.0f;
	public float Debt = 0;


	private double _time = 0;
	public int _lives = 4;
	public int _maxLives = 5;

	private Sprite2D Sprite;
	private CollisionShape2D CollisionForward;

	private Vector2 _recentSafePosition;

	private Area2D _unsafeArea;

	private bool _dead = false;

	public const float JumpVelocity = -300.0f;
	/// <summary>
	/// Starting at _maxJumpCount means no jump is possible until the first floor contact resets the
	/// count to 0.
	/// </summary>
	private int _jumpCount = _maxJumpCount;
	private const int _maxJumpCount = 3;

	private float _gravity = (float)ProjectSettings.GetSetting("physics/2d/default_gravity");
	/// <summary>
	/// While the jump is held on the way up, gravity is scaled by Ease(_dampening, 0.13). That is 0
	/// at the start and about 0.98 at the 0.4 cap, so early rise gets little gravity.
	/// </summary>
	private float _dampening = 0.0f;
	private const float _maxDampening = 0.4f;
	/// <summary>
	/// Once up is released, or the player starts falling, this stays true until the next jump, so
	/// pressing again cannot bring back reduced gravity.
	/// </summary>
	private bool _notHoldingCheck = false;
	private Timer GraceTimer;
	private Timer CoyoteTimerFall;
	private Timer CoyoteTimerJump;

	private const float StretchThreshold = 500;
	private const float StretchFactor = 2;
	private float StretchScale = 1;
	private Timer FallStretchTimer;

	private PackedScene _heartScene;
	private Texture2D _emptyHeartTexture;
	private Node2D _hearts;

	private System.Random _random = new();

	private bool alreadyLanded = false;

	private Timer _blinkTimer = new Timer();
	private Sprite2D _eyes;

	private bool rightStep = false;
	private Sprite2D _legLeft;
	private Sprite2D _legRight;

	private AudioStreamPlayer2D _stepSound;
	private AudioStreamPlayer2D _dropSound;
	private AudioStreamPlayer2D _hopSound;
	private AudioStreamPlayer2D _screamSound;

	public override void _Ready()
	{
		Sprite = GetNode<Sprite2D>("Main");
		CollisionForward = GetNode<CollisionShape2D>("CollisionForward");
		FallStretchTimer = GetNode<Timer>("FallStretchTimer");
		GraceTimer = GetNode<Timer>("GraceTimer");
		CoyoteTimerFall = GetNode<Timer>("CoyoteTimerFall");
		CoyoteTimerJump = GetNode<Timer>("CoyoteTimerJump");
		_unsafeArea = GetNode<Area2D>("../Unsafe");
		_heartScene = GD.Load<PackedScene>("res://src/heart.tscn");
		_emptyHeartTexture = GD.Load<Texture2D>("res://assets/heart2.png");
		_hearts = GetParent().GetNode<CanvasLayer>("UI").GetNode<Node2D>("H");
		_legLeft = GetNode<Sprite2D>("LegL");
		_legRight = GetNode<Sprite2D>("LegR");
		_eyes = GetNode<Sprite2D>("Eyes");

		AddChild(_blinkTimer);
		_blinkTimer.WaitTime = 0.5;
		_blinkTimer.OneShot = false;
		_blinkTimer.Timeout += () =>
		{
			// NextInt64 is never negative, so about one tick in three closes the eyes; _Process
			// then eases them back toward 0.2.
			if (_random.NextInt64() % 3 == 0)
			{
				_eyes.Scale = new Vector2(_eyes.Scale.X, 0);
			}
		};
		_blinkTimer.Start();

		_stepSound = GetNode<AudioStreamPlayer2D>("Step");
		_dropSound = GetNode<AudioStreamPlayer2D>("Drop");
		_hopSound = GetNode<AudioStreamPlayer2D>("Hop");
		_screamSound = GetNode<AudioStreamPlayer2D>("Aaa");

		GetParent().GetNode<Area2D>("EndArea").BodyEntered += (Node2D body) =>
		{
			if (body == this)
			{
				_dead = true;
				var endcard = GetParent().GetNode("PauseMenu").GetNode<Control>("EndcardGG");
				// The placeholders are $ for debt, ^ for whole minutes and # for rounded seconds.
				// For example, _time 125.6 gives "2" and "6".
				endcard.GetNode<RichTextLabel>("RichTextLabel").Text =
					endcard.GetNode<RichTextLabel>("RichTextLabel").Text
						.Replace("$", Debt.ToString("0.00"))
						.Replace("^", ((int)Math.Floor(_time / 60)).ToString())
						.Replace("#", ((int)Math.Round(_time % 60)).ToString());
				endcard.Show();
			}
		};

		Hearts();
	}

    public void Hearts()
	{
		foreach (Node child in _hearts.GetChildren())
		{
			// Detaching before QueueFree takes the old hearts out of the node at once, so they are
			// not counted alongside the new ones.
			_hearts.RemoveChild(child);
			child.QueueFree();
		}

		for (int i = 0; i < _maxLives; i++)
		{
			var node = _heartScene.Instantiate<Sprite2D>();
			// With _lives 2, the hearts at x 30 and 85 stay full and the three at 140, 195 and 250
			// get the empty texture.
			if (i >= _lives)
			{
				node.Texture = _emptyHeartTexture;	
			}
			node.Position = new Vector2(55 * i + 30, 30);
			_hearts.AddChild(node);
		}
    }

	public override void _Process(double dd)
	{
		var d = (float)dd;

		Stretch();

		_time += dd;

		_eyes.Scale = new Vector2(_eyes.Scale.X, Mathf.Lerp(_eyes.Scale.Y, 0.2f, d * 5));

		if (IsOnFloor())
		{
			if (Input.IsActionPressed("mv_l") || Input.IsActionPressed("mv_r"))
			{
				if (!rightStep)
				{
					_legLeft.Position = _legLeft.Position.Lerp(new Vector2(_legLeft.Position.X, 22), d * 30);
					_legRight.Position = _legRight.Position.Lerp(new Vector2(_legRight.Position.X, 25), d * 30);
					// A step sound plays each time the stepping leg is lifted to y = 22, then the
					// legs swap roles.
					if (_legLeft.Position.Y - 22 < 0.01f)
					{
						rightStep = true;
						// The pitch falls in [0.5, 1.5).
						_stepSound.PitchScale = (float)_random.NextDouble() - 0.5f + 1;
						_stepSound.Play();
					}
				}
				else
				{
					_legLeft.Position = _legLeft.Position.Lerp(new Vector2(_legLeft.Position.X, 25), d * 30);
					_legRight.Position = _legRight.Position.Lerp(new Vector2(_legRight.Position.X, 22), d * 30);
					if (_legRight.Position.Y - 22 < 0.01f)
					{
						rightStep = false;
						_stepSound.PitchScale = (float)_random.NextDouble() - 0.5f + 1;
						_stepSound.Play();
					}
				}
                // Returning skips the rest pose below, which otherwise pulls both legs back to y =
                // 25 when idle or airborne.
                return;
			}
		}
		_legLeft.Position = _legLeft.Position.Lerp(new Vector2(_legLeft.Position.X, 25), d * 30);
		_legRight.Position = _legRight.Position.Lerp(new Vector2(_legRight.Position.X, 25), d * 30);
    }

	public void _OnDeathBodyEntered()
	{
		Reset();
	}

	public override void _Input(InputEvent ev)
	{
		if (ev.IsActionReleased("ok") && _dead)
		{
			GetTree().ChangeSceneToFile("res://src/ui/mainmenu/MainMenu.tscn");
		}
	}

	public override void _PhysicsProcess(double dd)
	{
		var d = (float)dd;
		var velocity = Velocity;

		if (IsOnFloor())
		{
			// Each grounded frame clears the jump count and restarts both coyote timers, so they
			// only run out after the player leaves the floor.
			_jumpCount = 0;
			// Only positions outside the Unsafe area become respawn points for Reset.
			if (!_unsafeArea.OverlapsBody(this))
			{
				_recentSafePosition = Position;
			}
			CoyoteTimerFall.Start();
			CoyoteTimerJump.Start();
			if (!alreadyLanded)
			{
				// Plays once per landing; volume drops with width, so Scale.X 1 gives -10 dB.
				_dropSound.PitchScale = 1 - (float)_random.NextDouble() / 2;
				_dropSound.VolumeDb = -Scale.X * 10;
				_dropSound.Play();
			}
			alreadyLanded = true;
		}
		else if (CoyoteTimerFall.IsStopped())
		{
			// Gravity starts only after CoyoteTimerFall expires; until then the final else leaves
			// vertical velocity unchanged.
			float dampenMult = 1;
			alreadyLanded = false;

			if (Input.IsActionPressed("mv_u") && velocity.Y < 0 && !_notHoldingCheck)
			{
				dampenMult = Mathf.Ease(_dampening, 0.13f);
				_dampening += d / 4.2f;
				_dampening = Mathf.Min(_dampening, _maxDampening);
			}
			else
			{
				_notHoldingCheck = true;
			}

			// Leaving an edge without jumping spends the first jump once the jump window closes,
			// leaving two air jumps instead of three jumps in total.
			if (CoyoteTimerJump.IsStopped() && _jumpCount == 0)
			{
				_jumpCount++;
			}
			velocity.Y += _gravity * d * dampenMult;
		}
		else
		{
			alreadyLanded = false;
		}
		
		if (Input.IsActionJustPressed("mv_u"))
		{
			// GraceTimer buffers the press, so a jump pressed just before landing still fires on
			// touchdown.
			GraceTimer.Start();
		}

		if (!GraceTimer.IsStopped() && (_jumpCount > 0 || !CoyoteTimerJump.IsStopped()) && _jumpCount < _maxJumpCount)
		{
			CoyoteTimerJump.Stop();
			GraceTimer.Stop();
			_dampening = 0f;
			_notHoldingCheck = false;
			velocity.Y = JumpVelocity;
			_jumpCount++;
			_hopSound.PitchScale = (float)_random.NextDouble() - 0.5f + 1;
			_hopSound.Play();
		}

		var direction = Input.GetAxis("mv_l", "mv_r");
		if (direction != 0)
		{
			velocity.X = direction * Speed;
		}
		else
		{
			// X is only ever set to at most Speed in size, so this step stops horizontal motion in
			// one frame.
			velocity.X = Mathf.MoveToward(Velocity.X, 0, Speed);
		}

		if (velocity.X < 0)
		{
			Sprite.FlipH = true;
			_eyes.FlipH = true;
			_eyes.Position = new Vector2(-1, _eyes.Position.Y);
            if (IsOnFloor())
            {
                // The forward shape is enabled only while moving on the floor; moving in the air
                // leaves it as it was.
                CollisionForward.Disabled = false;
            }
        }
		else if (velocity.X > 0)
		{
			Sprite.FlipH = false;
            _eyes.FlipH = false;
            _eyes.Position = new Vector2(4, _eyes.Position.Y);
			if (IsOnFloor())
            {
                CollisionForward.Disabled = false;
            }
		}
		else
		{
			CollisionForward.Disabled = true;
        }

		Velocity = velocity;
		MoveAndSlide();
	}

    public void Reset()
	{
		Velocity = new Vector2(0, 0);
		Position = _recentSafePosition;
		Scale = new Vector2(1, 1);
		// Lives are spent after the teleport, and Hearts redraws from the new count.
		_lives--;

		Hearts();

		if (_lives <= 0)
		{
			GetParent().GetNode("PauseMenu").GetNode<Control>("EndcardGG2").Show();
			_dead = true;
		}
	}

	private void Stretch()
	{
		// Example: Velocity.Y 900 gives (900-500)/2 = 200, so StretchScale is 0.8, which is below
		// 0.88 and starts the scream. Above Velocity.Y 2000 the scale passes 0.25 and the width is
		// no longer updated.
		var fallingSpeed = Velocity.Y - StretchThreshold;
		if (fallingSpeed > 0)
		{
			fallingSpeed /= StretchFactor;
			StretchScale = (1000 - fallingSpeed) / 1000;	
			if (StretchScale > 0.25)
			{
                Scale = new Vector2(StretchScale, Scale.Y);
                if (Scale.X < 0.88 && !_screamSound.Playing)
                {
                    _screamSound.Play();
                }
            }
			// Restarting every fast frame means the recovery only begins once the fall slows.
			FallStretchTimer.Start();
		}
		else
		{
			_screamSound.Stop();
            if (Scale.X < 1)
			{
				// t runs from 0 to 1 as the timer counts down, easing the width from StretchScale
				// back to 1. A stopped timer has no time left, so t is 1 and the width is fully
				// restored.
				var t = 1 - (float)(FallStretchTimer.TimeLeft / FallStretchTimer.WaitTime);
				Scale = new Vector2(StretchScale + Mathf.Ease(t, 0.3f) * (1 - StretchScale), Scale.Y);
			}
		}
	}
}
