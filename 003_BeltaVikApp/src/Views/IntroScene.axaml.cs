using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace BeltaVik.App.Views;

// The intro's scene: a sender's phone, a house, a tablet and a block standing on the rim of
// one round world under a turning, twinkling sky, and what happens to what the phone sends.
//
// Every moving part is a named part of IntroScene.axaml. The code only writes numbers into
// each part's transforms and hides the parts the current step does not use.
//
// One loop is eight seconds. Step picks the story:
//   0. A photograph flies from the phone to the house and on to the tablet, which shows it
//      with hearts rising over it.
//   1. The house's plate lights and a callout with its beam appears before a letter flies
//      in; the door lights and a check mark answers.
//   2. A letter is let into the house, then a second one is thrown at the block, bounces,
//      and is answered with a question mark while a scan walks the block's windows.
public partial class IntroScene : Animated
{
	// Steps are 0..2.
	public static readonly StyledProperty<int> StepProperty =
		AvaloniaProperty.Register<IntroScene, int>(nameof(Step));

	public int Step
	{
		get => GetValue(StepProperty);
		set => SetValue(StepProperty, value);
	}

	// The moment shown as the still picture of each step.
	protected override double Poster => Step switch { 0 => 4.7, 1 => 5.0, _ => 5.3 };

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != StepProperty) return;
		Lay();
		Place(Poster);
	}

	// Seconds in one loop of the scene.
	const double Loop = 8;

	// Where the hamlets stand on the rim.
	static readonly double[] Hamlet = { 9, 23, 337, 351 };

	// The order in which the scan walks the block's windows on step 2.
	static readonly int[] Search = { 5, 0, 10, 3, 8, 1, 11, 6, 2, 9, 4, 7 };

	// The block's windows that flicker cool.
	static readonly int[] Television = { 3, 10 };

	// Where each of the three trees stands on the rim, per step.
	static readonly double[][] Groves =
	{
		new[] { 112.0, 126, 244 },
		new[] { 104.0, 117, 284 },
		new[] { 292.0, 306, 186 },
	};

	// How large each of the three trees is drawn, per step.
	static readonly double[][] Growth =
	{
		new[] { 1, .72, .95 },
		new[] { 1, .72, .95 },
		new[] { 1, .72, .80 },
	};

	readonly (Control dot, double rate, double off, double bright)[] stars;
	readonly (Control dot, double rate, double off)[] lights;
	readonly Rectangle[] flats;
	readonly Ellipse[] puffs;
	readonly Ellipse[] sparks;

	// Where the flights start, bend and land, worked out in Lay.
	Point from, home, to, bend, turn, chimney, heart, badge, doubt, plate, callout;
	readonly double[] lean = new double[3];

	public IntroScene()
	{
		InitializeComponent();

		// Stars scattered over the sky, kept clear of the ground.
		stars = Enumerable.Range(1, 56)
			.Select(i => new Point(Fraction(i * 0.7548776662) * 356 + 2, Fraction(i * 0.569840291) * 160 + 3))
			.Where(spot => spot.Y < Ground(spot.X) - 16)
			.Select(Star)
			.ToArray();

		// Seven towns below the rim, each a soft glow with six twinkling lights.
		lights = Enumerable.Range(0, 7).SelectMany(town =>
		{
			double x = 22 + town * 53 + 10 * Math.Sin(town * 2.1), y = Math.Min(Ground(x) + 24 + 26 * Fraction(town * 0.618034), 204);
			var glow = new Ellipse { Width = 46, Height = 16, Classes = { "townGlow" } };
			Canvas.SetLeft(glow, x - 23);
			Canvas.SetTop(glow, y - 8);
			Towns.Children.Add(glow);
			return Enumerable.Range(1, 6).Select(i =>
			{
				double size = 0.9 + 1.1 * Fraction((town * 6 + i) * 0.381966);
				var lit = new Ellipse { Width = size, Height = size, Classes = { "town" } };
				Canvas.SetLeft(lit, x + 30 * (Fraction((town * 6 + i) * 0.7548776662) - 0.5));
				Canvas.SetTop(lit, y + 9 * (Fraction((town * 6 + i) * 0.569840291) - 0.5));
				Towns.Children.Add(lit);
				return (dot: (Control)lit, rate: 0.4 + 0.9 * Fraction(i * 0.2763932), off: town * 1.3 + i * 2.39996);
			});
		}).ToArray();

		// The block's twelve windows, three across and four down.
		flats = Enumerable.Range(0, 12).Select(i =>
		{
			var spot = new Rectangle { Width = 8, Height = 11, RadiusX = 1, RadiusY = 1, Classes = { "flat" } };
			if (i is 1 or 5 or 8) spot.Classes.Add("dark");
			if (Television.Contains(i)) spot.Classes.Add("cool");
			Canvas.SetLeft(spot, 12 + i % 3 * 14);
			Canvas.SetTop(spot, 24 + i / 3 * 17);
			Flats.Children.Add(spot);
			return spot;
		}).ToArray();

		puffs = Enumerable.Range(0, 5).Select(_ => Speck(Smoke, "smoke", 10)).ToArray();
		sparks = Enumerable.Range(0, 7).Select(_ => Speck(Sparks, "spark", 3.4)).ToArray();

		foreach (var mover in new Control[] { Photo, Letter, Heart, Yes, Unsure, Callout, RippleOne, RippleTwo, Meteor }
			.Concat(Clouds.Children).Concat(Hearts.Children))
			mover.RenderTransform = Mobile();

		Orbit.RenderTransform = new RotateTransform();
		PhoneBody.RenderTransform = new TranslateTransform();
		TabletBody.RenderTransform = new TranslateTransform();
		Received.RenderTransform = new ScaleTransform();
		Outbox.RenderTransform = new TranslateTransform();
		Scan.RenderTransform = new TranslateTransform();
		ScanGlow.RenderTransform = new TranslateTransform();

		Lay();
		Place(Poster);
	}

	// One star: most are small dots, every sixth a larger sparkle.
	(Control dot, double rate, double off, double bright) Star(Point spot, int i)
	{
		bool sparkle = i % 6 == 2;
		double size = sparkle ? 10 : 0.9 + 1.5 * Fraction(i * 0.381966) * Fraction(i * 0.381966);
		Shape dot = sparkle
			? new Path { Classes = { "sparkle" }, RenderTransform = new ScaleTransform() }
			: new Ellipse { Width = size, Height = size, Classes = { "star" }, RenderTransform = new ScaleTransform() };
		Canvas.SetLeft(dot, spot.X - size / 2);
		Canvas.SetTop(dot, spot.Y - size / 2);
		Sky.Children.Add(dot);
		return (dot, 0.6 + 1.6 * Fraction(i * 0.2763932), i * 2.39996, 0.3 + 0.7 * Fraction(i * 0.6180339887));
	}

	// Where everything sits this step, which depends only on Step and so is worked out
	// once on construction and again when Step changes.
	void Lay()
	{
		bool sends = Step == 0, controlled = Step == 1;

		Tablet.IsVisible = Photo.IsVisible = Heart.IsVisible = Hearts.IsVisible = Viewfinder.IsVisible = sends;
		Letter.IsVisible = Yes.IsVisible = Plate.IsVisible = Outbox.IsVisible = DoorLight.IsVisible = DoorSpill.IsVisible = !sends;
		Callout.IsVisible = Beam.IsVisible = PlateGlow.IsVisible = controlled;
		Block.IsVisible = Unsure.IsVisible = Step == 2;
		TrailTwo.IsVisible = !controlled;

		for (int i = 0; i < Hamlet.Length; i++)
			Stand(Hamlets.Children[i], Hamlet[i], 5, 10, 1.0);

		for (int i = 0; i < lean.Length; i++)
			lean[i] = Stand(Trees.Children[i], Groves[Step][i], i == 2 ? 13 : 10, 36, Growth[Step][i]).pitch;

		var phone = Stand(Phone, sends ? 60 : 48, 14, 56, 1.2, 0.5);
		var house = Stand(House, Step switch { 0 => 180, 1 => 194, _ => 128 }, 42, 80, Step switch { 0 => 1.45, 1 => 1.5, _ => 1.2 });

		from = Turn(phone, 0, -54);
		chimney = Turn(house, 12, -80);
		var glow = Turn(house, 12, -42);

		// The halo sits behind the house's lit window.
		Canvas.SetLeft(Halo, glow.X - Halo.Width / 2);
		Canvas.SetTop(Halo, glow.Y - Halo.Height / 2);

		if (sends)
		{
			var tablet = Stand(Tablet, 300, 27, 46, 1.15, 0.5);
			home = Turn(house, 24, -25);

			// The tablet's screen.
			to = Turn(tablet, 0, -27);
			bend = new Point((from.X + home.X) / 2, 4);
			turn = new Point((home.X + to.X) / 2, 10);
			heart = Turn(tablet, 16, -58);

			TrailOne.Data = Arc(from, bend, home);
			TrailTwo.Data = Arc(home, turn, to);
			return;
		}

		home = Turn(house, -21, -9);
		bend = new Point((from.X + home.X) / 2, controlled ? 22 : 40);

		badge = Turn(house, -43, -34);
		TrailOne.Data = Arc(from, bend, home);

		if (controlled)
		{
			// The plate on the house, and the callout the beam falls on.
			plate = Turn(house, -11, -46);
			callout = new Point(310, 56);

			Beam.Data = Funnel(Turn(house, 24, -25), callout);
		}
		else
		{
			var block = Stand(Block, 248, 38, 124, 0.95);
			to = Turn(block, -8, -9);

			turn = new Point((from.X + to.X) / 2 + 20, -18);

			doubt = Turn(block, -48, -42);

			TrailTwo.Data = Arc(from, turn, to);
		}
	}

	// What the current moment looks like.
	protected override void Place(double seconds)
	{
		// Stars twinkle; the sparkles also grow and shrink with their brightness.
		foreach (var (dot, rate, off, bright) in stars)
		{
			double twinkle = 0.5 + 0.5 * Math.Sin(seconds * rate + off);
			dot.Opacity = bright * (0.3 + 0.7 * twinkle);

			if (dot is not Ellipse) ((ScaleTransform)dot.RenderTransform).ScaleX = ((ScaleTransform)dot.RenderTransform).ScaleY = 0.35 + 0.45 * twinkle;
		}

		foreach (var (dot, rate, off) in lights)
			dot.Opacity = 0.55 + 0.45 * Math.Sin(seconds * rate + off);

		// Three clouds sliding past at their own heights and speeds.
		for (int i = 0; i < Clouds.Children.Count; i++)
		{
			double at = Fraction(i * 0.41 + seconds * (0.004 + 0.0025 * i)) * 470 - 55;
			Move(Clouds.Children[i], new Point(at, 46 + i * 24), 1.5 - 0.3 * i, 0, 0.55 + 0.2 * i);
		}

		// Puffs rise from the chimney and spread as they climb.
		for (int i = 0; i < puffs.Length; i++)
		{
			double at = Fraction(seconds / 3.6 + (double)i / puffs.Length);
			Move(puffs[i], new Point(chimney.X + at * 11 + Math.Sin(at * 5 + i) * 1.8, chimney.Y - at * 32), 0.35 + 1.15 * at, 0, 0.8 * Math.Sin(Math.PI * at));
		}

		// Each tree keeps the tilt it stands at and sways a little around it.
		for (int i = 0; i < lean.Length; i++)
			((RotateTransform)((TransformGroup)Trees.Children[i].RenderTransform).Children[1]).Angle = lean[i] + 1.6 * Math.Sin(seconds * 1.15 + i * 2.1);

		foreach (int i in Television)
			flats[i].Opacity = 0.55 + 0.45 * Math.Abs(Math.Sin(seconds * 5.3 + i) * Math.Sin(seconds * 2.9));

		// The phone and the tablet bob, out of step with each other.
		((TranslateTransform)PhoneBody.RenderTransform).Y = -2.5 - 1.8 * Math.Sin(seconds * 1.7);
		((TranslateTransform)TabletBody.RenderTransform).Y = -2.5 - 1.8 * Math.Sin(seconds * 1.7 + 2);

		// The callout's orbit turns and its light flickers.
		((RotateTransform)Orbit.RenderTransform).Angle = seconds * 110 % 360;
		Led.Opacity = (Math.Sin(seconds * 13) * Math.Sin(seconds * 4.7) > 0.05) ? 1 : 0.25;

		Beacon.Opacity = Math.Pow(0.5 + 0.5 * Math.Cos(seconds * 3.4), 6);

		// A meteor crosses the sky once every seventeen seconds.
		double sweep = Fraction((seconds + 5) / 17) * 17 / 0.8;
		Move(Meteor, new Point(310 - 140 * sweep, 10 + 48 * sweep), 1, 161, sweep < 1 ? Math.Sin(Math.PI * sweep) : 0);

		// The flying pieces show only while a step flies them.
		Comet.Opacity = Photo.Opacity = Letter.Opacity = 0;
		foreach (var spark in sparks) spark.Opacity = 0;

		double act = seconds % Loop;
		if (Step == 0) Share(act);
		else if (Step == 1) Explain(act);
		else Knock(act);
	}

	// Step 0: the photograph goes from the phone to the house, then on to the tablet.
	void Share(double t)
	{
		Flash.Opacity = 0.95 * Envelope(t, 0.3, 0.06, 0.36, 0.45);

		Ripple(RippleOne, t < 2 ? from : to, t < 2 ? (t - 0.32) / 0.8 : (t - 4.1) / 0.9);
		Ripple(RippleTwo, home, (t - 1.95) / 0.8);
		double lit = Envelope(t, 1.95, 0.2, 2.6, 1.6);
		WindowGlow.Opacity = 0.35 + 0.65 * lit;
		Halo.Opacity = 0.45 + 0.55 * lit;

		if (t >= 0.55 && t < 2.0) Fly(Photo, from, bend, home, (t - 0.55) / 1.45, 0.3, true);
		else if (t >= 2.6 && t < 4.15) Fly(Photo, home, turn, to, (t - 2.6) / 1.55, 0.3, true);

		// The tablet shows the photograph.
		double seen = Envelope(t, 4.1, 0.3, 7.3, 0.5);
		Received.Opacity = seen;
		((ScaleTransform)Received.RenderTransform).ScaleX = ((ScaleTransform)Received.RenderTransform).ScaleY = 1.3 - 0.3 * EaseOut(Clamp((t - 4.1) / 0.7));
		TabletGlow.Opacity = seen * (0.75 + 0.25 * Math.Sin(t * 2.4));

		// A heart springs up over the tablet, with small ones rising off it.
		double heartT = t - 4.2;
		Move(Heart, new Point(heart.X, heart.Y - 3 * Math.Sin(heartT * 2)), Spring(heartT), 10 * Math.Sin(heartT * 4) * Math.Exp(-heartT * 1.6), Envelope(t, 4.2, 0.05, 6.9, 0.5));

		for (int i = 0; i < Hearts.Children.Count; i++)
		{
			double since = t - (4.5 + i * .45);
			double phase = since / 1.9;
			if (phase is < 0 or > 1) { Hearts.Children[i].Opacity = 0; continue; }
			Move(Hearts.Children[i], new Point(heart.X + (i - 1) * 10 + Math.Sin(phase * 7 + i) * 3, heart.Y - 12 - phase * 30),
				0.3 + 0.12 * Math.Sin(Math.PI * phase), 0, 0.9 * Math.Sin(Math.PI * phase));
		}
	}

	// Step 1: the callout and the plate light up first, then the letter flies in and the
	// door answers with a check mark.
	void Explain(double t)
	{
		double spoken = Envelope(t, 0.2, 0.05, 7.2, 0.5);
		Move(Callout, callout, Spring(t - 0.2), 0, spoken);

		Beam.Opacity = Envelope(t, 0.5, 0.4, 7.2, 0.5);

		WindowGlow.Opacity = 0.4 + 0.6 * spoken;
		Halo.Opacity = 0.5 + 0.3 * spoken;

		PlateGlow.Opacity = Envelope(t, 1.2, 0.3, 7.2, 0.6) * (0.75 + 0.25 * Math.Sin((t - 1.2) * 4));
		Ripple(RippleTwo, plate, (t - 1.25) / 0.9);

		Send(t, 2.2);

		if (t >= 2.2 && t < 3.7) Fly(Letter, from, bend, home, (t - 2.2) / 1.5, 0.5, true);

		double granted = Envelope(t, 3.6, 0.2, 7.2, 0.5);
		DoorLight.Opacity = 0.9 * granted;
		DoorSpill.Opacity = granted;
		Ripple(RippleOne, home, (t - 3.6) / 0.8);
		Badge(Yes, badge, t - 3.75, Envelope(t, 3.75, 0.05, 7.2, 0.5));
	}

	// Step 2: a letter goes into the house, then a second one is thrown at the block,
	// bounces off it, and is answered with a question mark.
	void Knock(double t)
	{
		Halo.Opacity = 0.5;
		WindowGlow.Opacity = 0.45;
		Send(t, t < 2 ? 0.30 : 2.3);

		if (t >= 0.3 && t < 1.6) Fly(Letter, from, bend, home, (t - 0.3) / 1.3, 0.5, true);
		else if (t >= 2.3 && t < 3.9) Fly(Letter, from, turn, to, (t - 2.3) / 1.6, 0.5, false);
		else if (t >= 3.9 && t < 6.9)
		{
			// The letter rocks against the block and fades.
			double smack = t - 3.9;
			double tumbles = Math.Sin(smack * 12) * Math.Exp(-smack * 1.1);
			Move(Letter, new Point(to.X + 3 * tumbles, to.Y - 3 - 2 * Math.Sin(smack * 2.4)), .8, 8 * tumbles, 1 - Smooth((t - 6.3) / 0.5));
		}

		double caught = Envelope(t, 1.55, 0.2, 7.2, 0.5);
		DoorLight.Opacity = 0.9 * caught;
		DoorSpill.Opacity = caught;
		Ripple(RippleOne, home, (t - 1.55) / 0.8);
		Badge(Yes, badge, t - 1.7, Envelope(t, 1.7, 0.05, 7.2, 0.5));
		Ripple(RippleTwo, to, (t - 3.9) / 0.8);

		double caption = Envelope(t, 3.9, 0.2, 6.6, 0.6);
		GateLight.Opacity = 0.7 * caption * (0.6 + 0.4 * Math.Sin(t * 6));
		BlockPlateGlow.Opacity = caption;

		// The scan walks the block's windows in Search order.
		int shelf = t >= 4.2 && t < 6.6 ? Search[(int)((t - 4.2) / 0.2) % Search.Length] : -1;
		Scan.Opacity = ScanGlow.Opacity = shelf >= 0 ? 1 : 0;
		if (shelf >= 0)
		{
			int x = 12 + shelf % 3 * 14, y = 24 + shelf / 3 * 17;
			foreach (var transform in new TranslateTransform[] { (TranslateTransform)Scan.RenderTransform, (TranslateTransform)ScanGlow.RenderTransform })
			{ transform.X = x; transform.Y = y; }
		}

		Badge(Unsure, doubt, t - 4.4, Envelope(t, 4.4, 0.05, 7.2, 0.5));
	}

	// The letter on the phone's screen lifts away as it leaves and slides back in after.
	void Send(double t, double leaving)
	{
		double unfurl = Smooth((t - leaving + 0.25) / 0.3);
		double unroll = Smooth((t - leaving - 0.6) / 0.4);
		((TranslateTransform)Outbox.RenderTransform).Y = unroll > 0 ? 8 * (1 - unroll) : -14 * unfurl;
		Outbox.Opacity = unroll > 0 ? unroll : 1 - unfurl;
	}

	// A piece flying along the curve from a over c to b, with a comet tail and sparks
	// behind it. One that enters shrinks and fades as it arrives.
	void Fly(Control mover, Point a, Point c, Point b, double u, double tilt, bool enters)
	{
		double eased = Ease(u);
		var at = Along(a, c, b, eased);
		var heading = (c - a) * (1 - eased) + (b - c) * eased;
		double degrees = Math.Clamp(Math.Atan2(heading.Y, heading.X) * 180 / Math.PI, -70, 70) * tilt;
		double swell = 0.9 + 0.3 * Math.Sin(Math.PI * u);
		double shrink = enters ? 1 - 0.65 * Smooth((u - 0.82) / 0.18) : 1 - 0.2 * Smooth((u - 0.8) / 0.2);
		Move(mover, at, (0.45 + 0.55 * Smooth(u / 0.15)) * shrink * swell, degrees, enters ? 1 - Smooth((u - 0.92) / 0.08) : 1);

		double tail = Math.Max(0, eased - 0.32);
		var back = Along(a, c, b, tail);
		Comet.Data = Arc(back, Blossom(a, c, b, tail, eased), at);
		var stroke = (LinearGradientBrush)Comet.Stroke;
		stroke.StartPoint = new RelativePoint(back, RelativeUnit.Absolute);
		stroke.EndPoint = new RelativePoint(at, RelativeUnit.Absolute);
		double glow = Smooth(u / 0.1) * (1 - Smooth((u - 0.8) / 0.2));
		Comet.Opacity = glow;

		for (int i = 0; i < sparks.Length; i++)
		{
			double behind = eased - 0.045 * (i + 1);
			if (behind < 0) break;
			var jitter = new Vector(Math.Sin(i * 2.3 + u * 17) * 2.6, Math.Cos(i * 1.7 + u * 13) * 2.6);
			Move(sparks[i], Along(a, c, b, behind) + jitter, 1 - 0.11 * i, 0, glow * (1 - (double)i / sparks.Length));
		}
	}

	// A ring spreading and fading from a point while u runs from 0 to 1.
	static void Ripple(Control ring, Point at, double u)
	{
		if (u is < 0 or > 1) { ring.Opacity = 0; return; }
		Move(ring, at, 0.2 + 1.1 * EaseOut(u), 0, 0.85 * (1 - u) * (1 - u));
	}

	// A badge springing up at a point and bobbing there.
	static void Badge(Control badge, Point at, double since, double opacity) =>
		Move(badge, new Point(at.X, at.Y - 2 * Math.Sin(since * 2.2)), Spring(since), 0, opacity);

	// A small dot on a layer, centred on its own origin and moved with Move.
	Ellipse Speck(Canvas layer, string kind, double size)
	{
		var dot = new Ellipse { Width = size, Height = size, RenderTransform = Mobile(), Opacity = 0, Classes = { kind } };
		Canvas.SetLeft(dot, -size / 2);
		Canvas.SetTop(dot, -size / 2);
		layer.Children.Add(dot);
		return dot;
	}

	// The transforms a moving piece wears: scale, rotation, then translation.
	static TransformGroup Mobile()
	{
		var group = new TransformGroup();
		group.Children.Add(new ScaleTransform());
		group.Children.Add(new RotateTransform());
		group.Children.Add(new TranslateTransform());
		return group;
	}

	// Where a moving piece stands this frame: its size, the degrees it has turned, where
	// it is, and how see-through it is. Written into transforms built once, so no frame
	// allocates.
	static void Move(Control mover, Point at, double size, double degrees, double opacity)
	{
		var hold = (TransformGroup)mover.RenderTransform;
		var grow = (ScaleTransform)hold.Children[0];
		grow.ScaleX = grow.ScaleY = Math.Max(0, size);
		((RotateTransform)hold.Children[1]).Angle = degrees;
		var where = (TranslateTransform)hold.Children[2];
		where.X = at.X;
		where.Y = at.Y;
		mover.Opacity = opacity;
	}

	// The ground is one circle, its top raised into the scene.
	const double CenterX = 180, CenterY = 420, Radius = 290;

	static double Ground(double x) => CenterY - Math.Sqrt(Radius * Radius - (x - CenterX) * (x - CenterX));

	// Mount a piece on the circle's edge, its base point on the ground, scaled and turned
	// with the slope; at the top it stands level.
	static (Point spot, double pitch, double size) Stand(Control art, double x, double baseX, double baseY, double size, double tilt = 1)
	{
		var spot = new Point(x, Ground(x) + 1);
		double pitch = tilt * Math.Asin((x - CenterX) / Radius) * 180 / Math.PI;  // degrees
		Canvas.SetLeft(art, spot.X - baseX);
		Canvas.SetTop(art, spot.Y - baseY);
		art.RenderTransformOrigin = new RelativePoint(baseX, baseY, RelativeUnit.Absolute);
		art.RenderTransform = new TransformGroup { Children = { new ScaleTransform(size, size), new RotateTransform(pitch) } };
		return (spot, pitch, size);
	}

	// A point given in a mounted piece's own frame (x along its tilt, y square to it) and
	// where it lands after the piece's scale and turn.
	static Point Turn((Point spot, double pitch, double size) stand, double x, double y)
	{
		double a = stand.pitch * Math.PI / 180;
		x *= stand.size; y *= stand.size;
		return new Point(stand.spot.X + x * Math.Cos(a) - y * Math.Sin(a), stand.spot.Y + x * Math.Sin(a) + y * Math.Cos(a));
	}

	// A quadratic curve from a over c to b.
	static Geometry Arc(Point a, Point c, Point b)
	{
		var geometry = new StreamGeometry();
		using var context = geometry.Open();
		context.BeginFigure(a, false);
		context.QuadraticBezierTo(c, b);
		context.EndFigure(false);
		return geometry;
	}

	// A searchlight cone, widening from where it starts to what it falls on.
	static Geometry Funnel(Point from, Point to)
	{
		Vector direction = to - from;
		var across = new Vector(-direction.Y, direction.X) / direction.Length;
		var geometry = new StreamGeometry();
		using var context = geometry.Open();
		context.BeginFigure(from + across * 3, true);
		context.LineTo(to + across * 30, true);
		context.LineTo(to - across * 30, true);
		context.LineTo(from - across * 3, true);
		context.EndFigure(true);
		return geometry;
	}

	static Point Along(Point a, Point c, Point b, double u) => new(
		(1 - u) * (1 - u) * a.X + 2 * (1 - u) * u * c.X + u * u * b.X,
		(1 - u) * (1 - u) * a.Y + 2 * (1 - u) * u * c.Y + u * u * b.Y);

	// The control point of the part of the curve between s and u, so the comet's tail
	// follows the same curve as the piece.
	static Point Blossom(Point a, Point c, Point b, double s, double u) => new(
		(1 - s) * (1 - u) * a.X + ((1 - s) * u + s * (1 - u)) * c.X + s * u * b.X,
		(1 - s) * (1 - u) * a.Y + ((1 - s) * u + s * (1 - u)) * c.Y + s * u * b.Y);

	static double Fraction(double x) => x - Math.Floor(x);

	// The easings the effects answer to.
	static double Clamp(double u) => Math.Clamp(u, 0, 1);
	static double Smooth(double u) { u = Clamp(u); return u * u * (3 - 2 * u); }
	static double Ease(double u) { u = Clamp(u); return u < .5 ? 4 * u * u * u : 1 - Math.Pow(-2 * u + 2, 3) / 2; }
	static double EaseOut(double u) => 1 - Math.Pow(1 - Clamp(u), 3);

	// One overshoot, then still.
	static double Spring(double since) => since <= 0 ? 0 : 1 - Math.Exp(-7 * since) * Math.Cos(13 * since);

	// 0 to 1 over the rise, 1 through the hold, back to 0 over the fall.
	static double Envelope(double t, double start, double rise, double end, double fall)
	{
		if (t < start || t > end + fall) return 0;
		if (t < start + rise) return (t - start) / rise;
		return t <= end ? 1 : 1 - (t - end) / fall;
	}
}
