/*
 * Static text for an information screen: one fixed array of nine InfoSection records. Each record
 * has a title, a subtitle and an ordered list of InfoBlock paragraphs, and every string is wrapped
 * in Loc.Mark. The static field initializer builds the array once, and nothing here formats,
 * filters or reorders the text, so the array order is the only ordering the data carries.
 */
namespace GarleZa.UI;

/// <summary>
/// The class holds only data, so changing the text means editing the literals below. Keep each
/// paragraph as one Body string, with any heading in Header, because InfoBlock has no other fields.
/// </summary>
public static class InfoContent
{
	/// <summary>
	/// Sections appear in sequence, and the blocks inside each section keep their listed order. A
	/// null Header marks a paragraph with no heading. Where a section has such paragraphs, they
	/// come before the headed blocks, as in SOLAR SYSTEM, whose first block has no header and REAL
	/// DATA follows it. Every section sets both Title and Subtitle. The field is static readonly,
	/// so it cannot be reassigned, but this array and each Blocks array are ordinary arrays. A
	/// write into any slot is therefore seen by every later reader.
	/// </summary>
	public static readonly InfoSection[] Sections =
	{
		new(Loc.Mark("THE GAME"), Loc.Mark("WHAT GARLEZA IS"), new InfoBlock[]
		{
			new(null, Loc.Mark("GarleZa is a spaceflight sandbox. Design rockets, airplanes, rovers, robotic arms and space stations on a grid, launch them from Earth, and fly them anywhere in a complete solar system at its true, real-world scale.")),
			new(null, Loc.Mark("Nothing is scripted. Gravity, orbits, aerodynamics, heat, fuel and collisions all come out of one physics simulation that runs the entire solar system, all the time.")),
			new(null, Loc.Mark("Play sandbox for total freedom, or run a space program in career mode: fly varied missions, earn the specific hardware each operation teaches, and record discoveries on every body in the system.")),
		}),
		new(Loc.Mark("SOLAR SYSTEM"), Loc.Mark("83 REAL WORLDS, YOUR PACE"), new InfoBlock[]
		{
			new(null, Loc.Mark("The Sun, all eight planets, dozens of moons, dwarf planets, asteroids and comets: 83 bodies in all, from Mercury out to Sedna, from Bennu and Ryugu to comet 67P and Halley.")),
			new(Loc.Mark("REAL DATA"), Loc.Mark("Body radii, gravity, orbits and atmospheres begin with real astronomical data. Stock body positions are anchored to J2000 ephemeris data.")),
			new(Loc.Mark("CHOOSE THE SCALE"), Loc.Mark("Play at full 1:1 scale, or choose 1:10 or 1:20 for shorter routes and lower orbital speeds. Compact modes keep surface gravity and every rocket specification physical. Readouts show simulated distances and clearly label the save scale; they never disguise a scaled altitude as a real one.")),
			new(Loc.Mark("LIVING WORLDS"), Loc.Mark("Photo-based surfaces, terrain baked from actual spacecraft shape models, oceans you can splash down in, clouds, atmospheres, Io's volcanoes erupting at their real sites, and icy geysers venting from Enceladus and Triton.")),
		}),
		new(Loc.Mark("BUILDING"), Loc.Mark("PARTS, PLANES & ROBOT ARMS"), new InfoBlock[]
		{
			new(null, Loc.Mark("Craft snap together on a grid from 170+ parts: engines, tanks, fairings, docking ports, landing legs, heat shields, batteries, solar panels, parachutes and more, with stage-by-stage staging you author yourself.")),
			new(Loc.Mark("NOT JUST ROCKETS"), Loc.Mark("Wings, tail stabilizers and propellers generate real lift and thrust: build airplanes that fly on aerodynamics, not on rails. Rover wheels have per-wheel suspension and traction for driving on any surface.")),
			new(Loc.Mark("ROBOTIC ARMS"), Loc.Mark("Powered hinges and a grabber claw let you build working robotic arms. Put a Canadarm-style arm on your station and use it to catch and move cargo in orbit.")),
			new(Loc.Mark("MODS"), Loc.Mark("Everything the stock parts can do, mods can do too. The built-in editor authors new parts, planets and launch sites (including animated moving pieces) entirely in-game, no external tools needed. SELECT MODS on a Sandbox chooses multiple packs. From MODS, USE MODS IN SANDBOX targets a new or existing save. Career always uses stock content. SYSTEMS → The Solar System → START FROM SCRATCH replaces the Solar System with a star and home planet of your own.")),
		}),
		new(Loc.Mark("FLIGHT"), Loc.Mark("LAUNCH, LAND, DOCK"), new InfoBlock[]
		{
			new(null, Loc.Mark("Lift off, gravity-turn to orbit, and go. Every burn, staging event and re-entry plays out under the same physics. There are no cutscenes and no shortcuts.")),
			new(Loc.Mark("COMING HOME"), Loc.Mark("Re-entry heats your craft based on which parts actually face the airflow. Ride the plasma behind a heat shield, then deploy parachutes in two stages (reefed first, full open lower), just like real capsules.")),
			new(Loc.Mark("DOCKING & STATIONS"), Loc.Mark("Dock spacecraft together to assemble stations, transfer fuel between tanks, and undock cleanly at the same seam. Old stages, probes and debris keep flying their own orbits while you're away.")),
			new(Loc.Mark("CONSEQUENCES"), Loc.Mark("Hard impacts shatter craft into wreckage that stays in the world. Overheat a part and it fails. Land gently, or learn something.")),
			new(Loc.Mark("FREE CAMERA"), Loc.Mark("Free camera (F2, or Tools in the pause menu) lets the view leave your craft: drag to look around, scroll or pinch to zoom, while the craft keeps flying. Started in space, the view travels along with your craft. MY CRAFT glides back to it. F1 hides the interface for a clean screenshot.")),
		}),
		new(Loc.Mark("ASTRONAUTS"), Loc.Mark("EVA, JETPACKS & FLAGS"), new InfoBlock[]
		{
			new(null, Loc.Mark("Crew your capsules and step outside. Astronauts go on EVA with a jetpack and a two-hour oxygen supply, and the jetpack feeds off the same tanks, so flying around burns oxygen faster.")),
			new(null, Loc.Mark("Walk and bound across any surface (one-sixth gravity feels like one-sixth gravity) and plant a flag where no one has been. Board any cabin to refill the suit.")),
			new(null, Loc.Mark("Watch the gauge. The suit warns you when oxygen runs low; space does not.")),
			new(Loc.Mark("EVA BUILD"), Loc.Mark("Open BUILD from the EVA strip or with the EVA build key (I by default). It is the rocket builder laid over the live world: everything within 40 m of you is in reach. Drag a part from the palette against a rocket and it attaches to that rocket on its grid; drop it in open space and it becomes a new piece. Tap a rocket to select and edit its parts. WORLD GRID returns to the ground grid. Delete on a built part moves it to the temporary bag so you can reuse it during this build. Part settings also deploy mining rigs, anchors and solar panels, and repack used parachutes. Nothing is built or paid for until CONFIRM BUILD; leaving asks before discarding changes. Time keeps running, WASD still walks the suit and Q/E still turn it. On a keyboard the Left and Right arrows turn the selected parts (Q/E in the rocket builder). In a shared world, craft built by another player stay theirs unless the host allows taking craft over.")),
			new(Loc.Mark("TEMPORARY BAG"), Loc.Mark("Parts removed from existing craft stay available only during the current build. Choose one in the temporary bag, place a matching palette part, or import a rocket to reuse matching hardware for free. CONFIRM BUILD warns before permanently deleting anything left in the temporary bag. No materials are returned. Cancel restores the original craft and closes the temporary bag; undo restores parts within the draft.")),
			new(Loc.Mark("CHEATS"), Loc.Mark("Sandbox worlds can turn on cheats. Unlimited resources makes welding, colony launches and refueling free on every world. Reveal ore regions shows every region of the star system you are in.")),
		}),
		new(Loc.Mark("COLONIES"), Loc.Mark("RESOURCES, MINES & WELDING"), new InfoBlock[]
		{
			new(null, Loc.Mark("Every world with ground holds ore regions of metal for hulls, tanks and struts, rare elements for electronics, power and life support, and fuel: at least one of each. Some worlds also hold a region of exotic matter for far-future hardware. Regions are tens of kilometers wide (smaller on small moons), never run out, and some are richer than others.")),
			new(Loc.Mark("FINDING REGIONS"), Loc.Mark("A deep space telescope learns from afar how rich each world and nearby star system is. Off the ground, over a few days, it spots the regions seen from space, mostly rich ones, on worlds near it: a moon from its planet's orbit, a planet only once you approach it. A geo scanner in low orbit scans each area below it and finds more. Samples find the rest: a drill reveals every region reaching its area, and so does a rock brought to a base (home, a pad or a warehouse on that world). Both instruments need power; tap one to see its state. Found regions show on the map. Below a third of the world's radius (50 km at least) flight data names the nearest one and its distance, and below 50 km the ground is marked. The map's Ore regions layer hides both.")),
			new(Loc.Mark("MINES AND BUDGETS"), Loc.Mark("Land or weld mining rigs inside a found region and deploy them; one nobody flies deploys by hand (BUILD, select it, DEPLOY). A region takes several rigs up to its mine cap, shown as 3/15 (smaller worlds have lower caps). The first third of them yield in full, each one after less, and rigs past the cap add nothing. A rig's line says how many the region has and what it yields. Mines raise the world's budget of their resource up to what your warehouses and fuel depots there store: with none, nothing. The budget covers the whole world and is never spent. It caps one craft's size, counting what it already is, so a part welded onto a big lander is paid from nearby material bins, while on the ground it is free. A region mined to its cap makes its resource unlimited once storage holds all your mines yield; home always is. COLONY (Alt+O) shows it.")),
			new(Loc.Mark("WELDING"), Loc.Mark("On EVA, BUILD lists new parts with what they cost. Place one on a craft, beside one as a craft of its own, or on the ground. Matching parts in the temporary bag are reused first. CONFIRM BUILD builds and pays for the draft: the planet's budget covers what it can, and material bins on craft nearby cover the rest, which spends them. Material bins are filled only by launching them from home, or from a colony pad where their material is unlimited: nothing else refills them. BUILD lists every size of colony hardware. Used parachutes can be repacked on EVA, and ground anchors pin a base so it can neither slide nor tip.")),
			new(Loc.Mark("COLONY LAUNCHES"), Loc.Mark("With a launch pad standing on a world, BUILD ROCKET in the COLONY window opens the builder there. A pad needs nearly level ground: a rocket cannot stand on a slanted deck, so the weld refuses one. The rocket is paid from the budget and bins near the pad, and its fuel must fit the fuel budget. It carries at most as many crew as there are seats parked on that world; seats are never used up. Its material bins launch empty, packed ones too, except bins of a material the colony has unlimited. Anything but an astronaut on the deck blocks a launch, and astronauts there step aside. REFUEL in the same window fills a landed craft's tanks until it carries the fuel budget.")),
		}),
		new(Loc.Mark("NAVIGATION"), Loc.Mark("ORBITAL MECHANICS"), new InfoBlock[]
		{
			new(null, Loc.Mark("Orbits here are the real thing: conic sections solved exactly, not approximated. The map view shows your trajectory ahead of time: apoapsis, periapsis and the exact moment you cross into another body's sphere of influence.")),
			new(Loc.Mark("TRANSFER PLANNER"), Loc.Mark("The planner computes genuine interplanetary windows from your actual orbit: when to burn, how much delta-v, and where you'll arrive. Rendezvous markers guide you to a target vessel, and you can tap a marker to warp straight to it.")),
			new(Loc.Mark("COLOR SHIFT"), Loc.Mark("Cross the galaxy near light speed and the stars ahead bunch together and turn blue while the sky behind warms to orange. Hold still near a neutron star, white dwarf or black hole and the sky blueshifts as it falls into the well, while the remnant's own light reddens. A craft in free fall or in orbit sees no gravitational shift of the sky, so only a hovering or landed craft gets it.")),
			new(Loc.Mark("STAR NAMES"), Loc.Mark("A generated Milky Way star's name is the catalog that lists it, then its place on the map, like CoPS 146-22. CoPS, the Catalog of Procedural Stars, lists the brighter ordinary stars. SCoPS, the Second Catalog of Procedural Stars, lists the cool red dwarfs and the white and brown dwarfs. PSR lists pulsars. COI, CoPS Object of Interest, lists supergiants and black holes. OAMIA, Observation and Monitoring of Interstellar Anomalies, lists the very rare stars wrapped in a Dyson swarm. Type a name, or just its numbers, in the star search to find it.")),
			new(Loc.Mark("N-BODY MODE"), Loc.Mark("For the ambitious: a gravity mode where every planet and moon pulls on every other one in real time, so orbits drift, resonances appear and worlds that meet bounce off each other. Your craft feels the extra pulls too. Open the map and tap the gravity button to make any world heavier or lighter and watch the system react.")),
		}),
		new(Loc.Mark("THE SIMULATION"), Loc.Mark("UNDER THE HOOD"), new InfoBlock[]
		{
			new(Loc.Mark("A PHYSICS ENGINE OF OUR OWN"), Loc.Mark("GarleZa runs on a physics engine written from scratch for spaceflight. A coasting craft rides an exact analytic orbit solution, so orbits never drift or decay from numerical error, at 1x or at millions of times warp.")),
			new(Loc.Mark("64-BIT SIMULATION"), Loc.Mark("Every position, velocity and force is computed in 64-bit double precision. The renderer uses a floating origin, so the engine only sees small camera-relative coordinates. That's what keeps a craft rock-steady on the pad and millimetre-accurate out past Neptune.")),
			new(Loc.Mark("NOTHING GETS PAUSED"), Loc.Mark("Every vessel in the world is simulated every tick. Spent stages, relay probes, debris and stations all keep obeying physics while you fly something else: no loading bubble, no frozen backwater.")),
			new(Loc.Mark("ONE INTEGRATOR"), Loc.Mark("Thrust, aerodynamic drag and lift, buoyancy, per-wheel suspension, parachute dynamics, reaction wheels, RCS and heating all flow through one flight integrator. If it moves, the physics moved it.")),
		}),
		new(Loc.Mark("YOUR FILES"), Loc.Mark("SAVES & BLUEPRINTS ON DISK"), new InfoBlock[]
		{
			new(null, Loc.Mark("Savegames, blueprints, settings and installed mods are plain JSON files on your device. Browse them with any file manager to back them up, share them, or hand-edit them; changes are picked up the next time the game starts.")),
			new(Loc.Mark("WHERE THEY LIVE"), Loc.Mark("Android: the Android/media/com.garvafen.garleza folder in shared storage, open to any file manager. iOS: the Files app, under On My iPhone › GarleZa. Desktop: your platform's application-data directory, under Godot/app_userdata/GarleZa.")),
			new(Loc.Mark("WHAT'S INSIDE"), Loc.Mark("saves/ holds one JSON file per savegame, previews/ the automatic Career resume pictures, blueprints/ one per craft design (each subfolder is a folder in the LOAD list), mods/ one folder per installed mod, world_mods/ the exact content copies used by saved worlds, and settings.json the game options. Files you drop into these folders appear in the matching in-game lists.")),
			new(Loc.Mark("IF THE GAME CLOSES ON ITS OWN"), Loc.Mark("crash.log records what went wrong, with the newest entry last. Send it to the developers and the fault can be read directly. It is written only when something actually fails, so it is usually absent. For a fault they ask you to reproduce, create an empty file named diagnostics_verbose.txt in the same folder to record far more detail, and delete it afterwards.")),
			new(Loc.Mark("IF THE GAME LAGS"), Loc.Mark("Press F9 (rebindable in the key bindings) while it is slow. The game saves a lag snapshot folder under lag_snapshots/ with the last seconds of frame timings, a profile of the next five seconds and a copy of your world. It also does this by itself when flight freezes. Send the newest folder to the developers; it keeps the 20 most recent.")),
			new(Loc.Mark("SHARING WORLDS"), Loc.Mark("Export a Sandbox from its save actions to create a .spaceworld file with its exact mods included. Import it on another device without changing that device's mod library. For manual backups, keep world_mods/ alongside saves and checkpoints. Retained content stays available after a library mod is removed.")),
			new(Loc.Mark("COMMUNITY IDENTITY BACKUP"), Loc.Mark("Your Community uploads belong to the key in community_identity.json. In the Community Hangar, MY UPLOADS has BACK UP to save it as a file and RESTORE to bring it back on another device or after reinstalling. Keep the backup private: whoever has it can manage your uploads. If it leaks, RESET KEY there makes every old backup stop working. On a computer you can also copy the file itself while the game is closed. Files named community_identity.recovery-… keep an identity that was replaced or repaired. Your name alone cannot restore upload ownership.")),
			new(Loc.Mark("YOUR SONGS"), Loc.Mark("Settings → Songs lets you import MP3, Ogg Vorbis and WAV files and choose music for building, flight and menus. The music/ folder holds your copied songs and library.json stores their names and selections. Back up the whole folder. Switching songs or restoring stock keeps your imports available; import through Songs to add new files.")),
			new(Loc.Mark("YOUR DECAL PICTURES"), Loc.Mark("In the builder, Decals → IMPORT lets you use your own PNG, WebP or JPEG picture as a decal. The decals/ folder holds your copied pictures and library.json stores their names and default sizes. Back up the whole folder. Pictures stay on this device, and rockets that use them cannot be uploaded to the Hangar.")),
		}),
	};
}
