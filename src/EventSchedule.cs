/*
 * Fires a randomly chosen task when the current time matches cron-like field conditions and a
 * random draw succeeds, and keeps redrawing that task while it is busy. doAction is the per-tick
 * entry: it either redraws the running task or calls checkSchedule, which tests the last-fired
 * second, then every field through checkCond, then drawLot. currentCond holds the second of the
 * last firing, so one matching second fires at most once however often doAction runs.
 */
using System;
using System.Collections.Generic;

namespace Horologram
{
	public class EventSchedule
	{
		public Form1 ownerForm;
		/// <summary>
		/// Chance from 0 to 1 that a matching second actually fires; 1.0 always passes because
		/// NextDouble stays below 1, and 0 never does.
		/// </summary>
		public double prob = 1.0;
		public List<EventTask> taskList = new List<EventTask>();

		public String currentCond = "";
		public String yearCond = "*";
		public String monthCond = "*";
		public String dayCond = "*";
		/// <summary>
		/// Compared with (int)DayOfWeek, so 0 is Sunday and 6 is Saturday.
		/// </summary>
		public String weekCond = "*";
		public String hourCond = "*";
		public String minuteCond = "*";
		public String secondCond = "*";

		/// <summary>
		/// Task chosen at the last firing; while it reports busy, doAction only redraws it and no
		/// new firing is checked.
		/// </summary>
		EventTask currentTask = new EventTask();
		// One generator for the lot and the task choice: two Randoms made in the same tick share
		// a seed, and the choice would then only ever fall on low-index tasks.
		static Random random = new Random();


		public EventSchedule(Form1 owner){
			this.ownerForm = owner;
		}

		public void doAction(){

			// Message sprites are skipped here, so the dialog is requested only on the firing draw
			// and not on every tick.
			if(currentTask.isBusy()){
				foreach(Sprite item in currentTask.itemList){
					if(item.type != "message"){
						item.draw(ownerForm.g);	
					}
				}
				
			}else{
				if(this.checkSchedule()){
					currentCond = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
					int randIndex = random.Next(this.taskList.Count);
					EventTask task = this.taskList[randIndex];

					this.currentTask = task;

					foreach(Sprite item in task.itemList){
						item.resetParam();
						item.draw(ownerForm.g);	
					}
				}

					
			}
		}

		public bool checkSchedule(){
			DateTime now = DateTime.Now;

			// drawLot comes last, so a random number is drawn only once the timestamp and every
			// field have passed.
			return now.ToString("yyyy-MM-dd HH:mm:ss") != currentCond
			&& checkCond(this.yearCond,now.Year)
			&& checkCond(this.monthCond,now.Month)
			&& checkCond(this.dayCond,now.Day)
			&& checkCond(this.weekCond,(int)now.DayOfWeek)
			&& checkCond(this.hourCond,now.Hour)
			&& checkCond(this.minuteCond,now.Minute)
			&& checkCond(this.secondCond,now.Second)
			&& drawLot();

		}

		public bool checkCond(String cond, int value){
			if(cond == "*"){
				return true;
			}

			// Items are ORed: the condition holds if any item matches, and a list with no items
			// matches nothing.
			string[] condArr = cond.Split(new []{","},System.StringSplitOptions.RemoveEmptyEntries);
			List<bool> results = new List<bool>();

			string patternCycle = @"([0-9\-\*]+)/([0-9]+)";
			string patternValue = @"^[0-9\-]+$";
			string patternMinMax = @"([0-9]+)-([0-9]+)";

			foreach(string el in condArr){
				int min = 0;
				int max = 0;
				int target = 0;
				string startStr = "";
				string endStr = "";
				string v = el.Trim();

				System.Text.RegularExpressions.MatchCollection cycleMatched = System.Text.RegularExpressions.Regex.Matches(v,patternCycle);
				System.Text.RegularExpressions.MatchCollection valueMatched = System.Text.RegularExpressions.Regex.Matches(v,patternValue);
				System.Text.RegularExpressions.MatchCollection minMaxMatched = System.Text.RegularExpressions.Regex.Matches(v,patternMinMax);

				if(cycleMatched.Count > 0){
					startStr = cycleMatched[0].Groups[1].Value;	
					target = Int32.Parse(cycleMatched[0].Groups[2].Value);
				}else if(valueMatched.Count > 0){
					startStr = valueMatched[0].Value;
				}

				// A range replaces the start taken from a step item, so "10-50/5" ends with start
				// 10, end 50 and target 5.
				if(minMaxMatched.Count > 0){
					startStr = minMaxMatched[0].Groups[1].Value;
					endStr = minMaxMatched[0].Groups[2].Value;
				}else{
					endStr = "";
				}

				if(target > 0 && endStr == ""){
					if(startStr != "*"){
						// Values congruent to the start modulo the step match: "5/15" accepts 20
						// and 35 but not 25.
						int remainder = Int32.Parse(startStr) % target;
						
						// As in cron, "30/15" starts at 30: 0 and 15 do not match.
						if(remainder == (value % target) && value >= Int32.Parse(startStr)){
							results.Add(true);	
							
						}else{
							results.Add(false);
						}
					}else{
						if(value % target == 0){
							results.Add(true);		
							
						}else{
							results.Add(false);
						}
					}
					continue;

					

				}else if(target > 0 && endStr != ""){
					min = Int32.Parse(startStr);
					max = Int32.Parse(endStr);
					if(value < min  || value > max){
						results.Add(false);
						continue;
					}

					int remainder = Int32.Parse(startStr) % target;
					// Inside the range only values in step with min match: "10-50/5" accepts 35
					// but not 37 or 55.
					if(remainder == (value % target)){
						results.Add(true);	
						continue;
					}else{
						results.Add(false);
						continue;
					}
				}else if(endStr != ""){
					min = Int32.Parse(startStr);
				    max = Int32.Parse(endStr);
					if(min <= value && value <= max){
						results.Add(true);	
						continue;
					}else{
						results.Add(false);
						continue;
					}
				
				}else{
					// A matching exact value falls through to the shared results.Add(true) below.
					min = Int32.Parse(startStr);
					if(min != value){
						results.Add(false);
						continue;
					}
					
				}


				
				results.Add(true);
			}
			
			if(results.Contains(true)){
				return true;
			}

			return false;


		}

		private bool drawLot(){
			return random.NextDouble() < this.prob;
		}

		
	}
}
