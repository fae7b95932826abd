/*
 * Keeps the graveyard's record of the dead and counts deaths by cause for the current day and for
 * the whole game. AddDeceased builds a Deceased entry from a human's last history entry and sorts
 * the death into a Statistics counter on both DailyStats and OverallStats. The day-start event
 * replaces DailyStats each new day. Later calls locate an entry by matching its stored fields
 * against a live human or another Deceased and update its burial flags. The list is saved as one
 * JSON string per entry.
 */
using System.Collections.Generic;
using System.Linq;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class ActorSideDataGraveyard : ActorSideData
	{
		public bool UpdateStatistics;
		private ActorBuilding Graveyard { get { return this.actor as ActorBuilding; } }
		public List<Deceased> DeceasedList { get; private set; }
		public Statistics DailyStats { get; private set; }
		public Statistics OverallStats { get; private set; }

		protected override void Awake()
		{
			base.Awake();
			DeceasedList = new List<Deceased>();

			// Unsubscribed in OnDestroy.
			Events.Gameplay.Time.OnDayStart += AddDailyStats;
		}

		public bool AnyWaitingForBurial
		{
			get
			{
				for( int i = 0; i < DeceasedList.Count; ++i )
					if( DeceasedList[i].awaitsBurial )
						return true;
				return false;
			}
		}

		public void AddDeceased( ActorHuman human )
		{
			// The last history entry is taken as the death record, so this must run after the
			// death is logged; its key becomes the cause and its date the time of death.
			var lastEntry = human.History.Last();
			string cause = lastEntry.entryKey;
			var deceased = new Deceased( human.ToStringShort(), human.JobNoTier, human.DescriptionLockit, cause, 
				(int) (human.GetAdditionalInfo("ad_birthday") * RealTimeUtility.DayToMinutes), (int)lastEntry.date
				, human.Face, human.Index );
			DeceasedList.Add( deceased );

			// A death before the first day-start event would otherwise find no Statistics objects.
			if( DailyStats == null )
				AddDailyStats(1);

			// Counts fall into exactly one branch, in the order opfail, suicide, operation
			// readiness, then the actor's container.
			if( cause == "actor_medical_history_dead_type_opfail" )
			{
				if( human.GetParam("killIsOperationComplication") == 1)
				{
					DailyStats.diedDueToComplications++;
					OverallStats.diedDueToComplications++;
				}
				else
				{
					DailyStats.diedDuringOperation++;
					OverallStats.diedDuringOperation++;
				}
			}
			else if( human.GetParam("killIsSuicide") == 1 )
			{
				DailyStats.commitedSuicide++;
				OverallStats.commitedSuicide++;
			}
			else
			{
				var admissionCheck = (int)human.GetParam("ready_for_operation");
				if(admissionCheck == 1)
				{	// ready for operation, but nobody came -> waiting for op
					DailyStats.diedAwaitingOperation++;
					OverallStats.diedAwaitingOperation++;
				}
				else if( admissionCheck == -1 )
				{	// declined
					DailyStats.operationDenied++;
					OverallStats.operationDenied++;
				}
				else if( human.ActorContaining != null )
				{
					var building = human.ActorContaining as ActorBuilding;
					if( building != null )
					{
						if( building.IsType("casualty_clearing_station") )
						{
							DailyStats.diedAwaitingDecision++;
							OverallStats.diedAwaitingDecision++;
						}
						else
						{
							DailyStats.diedAwaitingTransportation++;
							OverallStats.diedAwaitingTransportation++;
						}
					}

					if( human.ActorContaining is ActorHuman || human.ActorContaining is ActorVehicle )
					{
						DailyStats.diedDuringTransport++;
						OverallStats.diedDuringTransport++;
					}
				}
				else
				{
					DailyStats.other++;
					OverallStats.other++;
				}
			}

			// Set for the statistics display to pick up; nothing in this class clears it.
			UpdateStatistics = true;
		}

		public void MarkDeceasedAsWaitingForBurial(ActorHuman human)
		{
			int id = FindDeceasedID( human );
			if( id < 0 )
				return;

			// Deceased is a struct, so the entry is copied, changed and written back into the
			// list.
			Deceased tmp;
			tmp = DeceasedList[id];
			tmp.awaitsBurial = true;
			DeceasedList[id] = tmp;
		}

		public void MarkDeceasedAsBuried( ActorHuman human )
		{
			int id = FindDeceasedID( human );
			if( id < 0 )
				return;

			Deceased tmp;
			tmp = DeceasedList[id];
			tmp.isBuried = true;
			tmp.awaitsBurial = false;
			DeceasedList[id] = tmp;
		}

		/// <summary>
		/// Matches on name, job, bio and birth time only, so the same values give the same answer
		/// before and after death.
		/// </summary>
		public bool IsDeceasedEqual(Deceased deceased, ActorHuman human)
		{
			if( human == null )
				return false;

			if( deceased.name != human.ToStringShort() )
				return false;
			if( human.JobNoTier != deceased.job )
				return false;
			if( human.DescriptionLockit != deceased.bio )
				return false;
			if( (int)( human.GetAdditionalInfo("ad_birthday") * RealTimeUtility.DayToMinutes ) != deceased.timeOfBirth )
				return false;
			return true;
		}

		/// <summary>
		/// Returns the stored copy, with its current burial flags, when an equal entry exists, and
		/// otherwise the argument unchanged.
		/// </summary>
		public Deceased UpdateDeceasedInfo(Deceased deceased)
		{
			int id = FindDeceasedID( deceased );
			if( id >= 0 )
				return DeceasedList[id];
			return deceased;
		}

		private int FindDeceasedID( ActorHuman human )
		{
			for( int i = 0; i < DeceasedList.Count; ++i )
			{
				if( IsDeceasedEqual(DeceasedList[i], human) )
					return i;
			}
			return -1;
		}

		private int FindDeceasedID( Deceased deceased )
		{
			for( int i = 0; i < DeceasedList.Count; ++i )
			{
				// Uses the struct's == operator, which ignores the face, burial flags and actorID.
				if( DeceasedList[i] == deceased )
					return i;
			}
			return -1;
		}

		public void AddDailyStats( int day )
		{
			// Day 0 is skipped; every later day starts fresh daily counts while overall counts are
			// created once and kept.
			if( day == 0 )
				return;
			DailyStats = new Statistics();
			if( OverallStats == null )
				OverallStats = new Statistics();
		}

		public override void OnActorOwnerAssigned()
		{
		}

		private void OnDestroy()
		{
			DeceasedList = null;
			DailyStats = null;
			OverallStats = null;

			Events.Gameplay.Time.OnDayStart -=  AddDailyStats;
		}

		public override void Deserialize( StringStringPair[] data )
		{
			base.Deserialize( data );

			// Every saved pair is read as one Deceased JSON entry.
			foreach( var pair in data )
				DeceasedList.Add( (Deceased) JsonUtility.FromJson( pair.value, typeof(Deceased) ) );
		}

		public override void Serialize( ref Dictionary<string, string> buffor )
		{
			base.Serialize( ref buffor );

			// Entries are keyed by their list index, so the saved order is the list order.
			for( int i = 0; i < DeceasedList.Count; ++i )
				buffor[ i.ToString() ] = JsonUtility.ToJson( DeceasedList[i] );
		}
	}

	[System.Serializable]
	public struct Deceased
	{
		public string name;
		public string job;
		public string bio;
		public string causeOfDeath;
		public int timeOfBirth;
		public int timeOfDeath;
		public string faceID;
		public bool isBuried;
		public bool awaitsBurial;
		public int actorID;

		/// <summary>
		/// A private field without SerializeField is not written by JsonUtility, so after loading
		/// the sprite is rebuilt from faceID.
		/// </summary>
		private Sprite _face;
		public Sprite Face
		{
			get
			{
				if(_face == null)
				{
					// Looks up generated faces first and falls back to a plain icon with the same
					// id.
					_face = ActorGenerator.FindFaceByID( faceID );
					if( _face == null )
						_face = IconContainer.FindIcon( faceID );
				}
				return _face;
			}
		}

		public Deceased( string name, string job, string bio, string causeOfDeath, int timeOfBirth, int timeOfDeath, Sprite face, int index )
		{
			this.name = name;
			this.job = job;
			this.bio = bio;
			this.causeOfDeath = causeOfDeath;
			this.timeOfBirth = timeOfBirth;
			this.timeOfDeath = timeOfDeath;
			this._face = face;
			this.isBuried = false;
			this.awaitsBurial = false;
			this.faceID = ActorGenerator.FindFaceID( face );
			this.actorID = index;
		}

		/// <summary>
		/// Two entries are equal when all six descriptive fields match; the face, burial flags and
		/// actorID are not compared.
		/// </summary>
		public static bool operator ==( Deceased lh, Deceased rh )
		{
			if( lh.name != rh.name )
				return false;
			if( lh.job != rh.job )
				return false;
			if( lh.bio != rh.bio )
				return false;
			if( lh.causeOfDeath != rh.causeOfDeath )
				return false;
			if( lh.timeOfBirth != rh.timeOfBirth )
				return false;
			if( lh.timeOfDeath != rh.timeOfDeath )
				return false;
			return true;
		}

		public static bool operator !=( Deceased lh, Deceased rh )
		{
			return !( lh == rh );
		}
	}

	public class Statistics
	{
		public int diedAwaitingOperation;
		public int diedAwaitingDecision;
		public int operationDenied;
		public int diedAwaitingTransportation;
		public int diedDuringTransport;
		public int diedDuringOperation;
		public int diedDueToComplications;
		public int commitedSuicide;
		public int other;

		/// <summary>
		/// The sum of all nine counters.
		/// </summary>
		public int total { get {
			return diedAwaitingOperation + diedAwaitingDecision + operationDenied + diedAwaitingTransportation
				+ diedDuringTransport + diedDuringOperation + diedDueToComplications + commitedSuicide + other;
		} }
	}
}
