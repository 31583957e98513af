/*
 * Registers with the server for a four-character session code, then polls it every half second
 * with the player's scaled position, or with -1/-1 while the player is inside Nosignal. Each bagel
 * in the JSON reply is spawned through Lagrange after its coordinates are converted back to world
 * units. After five consecutive unparsable replies, a one-shot five-second timer calls Register
 * again. Each frame also fades the M2 music down inside Nosignal and back up outside it.
 */
using Godot;
using System.Globalization;
using System.Text;

/// <summary>
/// Network polls bagels from the server
/// and manages the client's session.
/// </summary>
public partial class HTTP : Node
{
    private HttpRequest _pulse = new HttpRequest();
    public HttpRequest _register = new HttpRequest();
    private Timer _requestTimer = new Timer();
    /// <summary>
    /// Stays empty until registration succeeds, so the poll timer sends nothing before a valid code
    /// exists.
    /// </summary>
    public string Code = "";
    [Export] public string Server = "https://game-server.example";
    /// <summary>
    /// Counts consecutive unparsable poll replies; a parsed reply or a successful registration
    /// resets it to zero.
    /// </summary>
    private int _failedPolls;
    private Node2D _player;
    private Area2D _nosignal;
    private AudioStreamPlayer _music;
    Timer _retryTimer = new Timer();
    Lagrange _lagrange;
    public override void _Ready()
	{
        GD.Print("Http");
        AddChild(_requestTimer);
        AddChild(_retryTimer);
        AddChild(_pulse);
        AddChild(_register);
        _lagrange = GetParent().GetNode<Lagrange>("Lagrange");
        _player = GetParent().GetNode<Node2D>("Player");
        _nosignal = GetParent().GetNode<Area2D>("Nosignal");
        _requestTimer.WaitTime = 0.5f;
        _requestTimer.OneShot = false;
        _retryTimer.WaitTime = 5;
        _retryTimer.OneShot = true;
        _retryTimer.Timeout += Register;
        _music = 
            GetParent().GetNode<AudioStreamPlayer>("M2");
        _requestTimer.Timeout += () => {
            if (Code.Length == 4)
            {
                string uri;
                // Inside Nosignal the request sends -1/-1 in place of coordinates.
                if (_nosignal.OverlapsBody(_player))
                {
                    // Denies bagels
                    uri = Server + "/bagel/take/" +
                    Code +
                    "/-1/-1";
                }
                else
                {
                    // Accepts bagels
                    uri = Server + "/bagel/take/" +
                    Code +
                    "/" + (_player.Position.X / 100d).ToString(CultureInfo.InvariantCulture) +
                    "/" +((_player.Position.Y + 10000d) / 100d).ToString(CultureInfo.InvariantCulture);
                }
		        _pulse.Request(uri);
            }
        };
        _requestTimer.Start();
        _register.RequestCompleted += OnRequestCompletedCreate;
        _pulse.RequestCompleted += OnRequestCompletedPulse;
        // A request that passes two seconds completes with no usable body, so a timed-out poll
        // counts as a failed poll.
        _register.Timeout = 2;
        _pulse.Timeout = 2;
        Register();
	}
    public override void _Process(double delta)
    {
        if (_nosignal.OverlapsBody(_player))
        {
            // The weight of delta/3 makes the fade out slower than the fade in, whose weight is
            // delta/1.25; at 60 frames per second that is about 0.0056 versus 0.013 per frame.
            _music.VolumeDb = Mathf.Lerp(_music.VolumeDb, -80, (float)delta / 3);
        }
        else
        {
            _music.VolumeDb = Mathf.Lerp(_music.VolumeDb, -20, (float)delta / 1.25f);
        }
    }
    public void Register()
    {
        _register.Request(Server + "/bagel/create");
    }
	private void OnRequestCompletedPulse(long result, long responseCode, string[] headers, byte[] body)
	{
		Json json = new Json();
		if (json.Parse(Encoding.UTF8.GetString(body)) == Error.Ok)
		{
			_failedPolls = 0;
            foreach (var bagelVar in json.Data.AsGodotArray())
            {
                Godot.Collections.Dictionary bagel = bagelVar.AsGodotDictionary();
                bagel.TryGetValue("type", out Variant type);
                bagel.TryGetValue("x", out Variant x);
                bagel.TryGetValue("y", out Variant y);
                // This undoes the request scaling: a reply of x 2.5 and y 2 maps back to (250,
                // -9800).
                _lagrange.Bagel(type.As<int>(),
                                x.As<float>() * 100,
                                y.As<float>() * 100 - 10000);
            }
		}
        else
        {
            _failedPolls++;
            // Only the fifth consecutive failure starts the retry. Later failures do not restart
            // it until something resets the count.
            if (_failedPolls == 5)
            {
                // Launch a retry timer
                _retryTimer.Start();
            }
        }
	}
    private void OnRequestCompletedCreate(long result, long responseCode, string[] headers, byte[] body)
	{
        string response = Encoding.UTF8.GetString(body);
        // Any other reply shows "No connection" and schedules another Register after five seconds.
        // That cycle repeats until a valid code arrives.
        if (responseCode == 200 && response.Length == 4)
        {
            Code = response;
            GD.Print(Code);
            GetParent().GetNode("UI").GetNode<RichTextLabel>("TheCode").Text = response;
            _failedPolls = 0;
        }
        else
        {
            GetParent().GetNode("UI").GetNode<RichTextLabel>("TheCode").Text = "No connection";
            _retryTimer.Start();
        }
	}
}
