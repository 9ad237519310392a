/*
 * One drawable or playable element of a scheduled task, whose draw call, made each tick on a
 * shared Graphics, dispatches on the type string. Clock hands take their angle from the current
 * time, pendulums and rotating images from time elapsed since startTime, frame sequences pick an
 * image from that elapsed time, and sound and message types start playback or the message dialog
 * instead of drawing. startTime, status and repeatCount are the shared state: resetParam restarts
 * them, the motion methods update them, and isBusy reads status and duration.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using System.Windows.Forms;

namespace Horologram
{
	public class Sprite : IComparable<Sprite>
	{

		public Form1 ownerForm;

		public Image img;

		public Image lastUsedImg;

		public List<FrameEvent> frameSequence;

		public Dictionary<string,Image> imageSet = new Dictionary<string, Image>();
		public List<DigitItem> digitItems = new List<DigitItem>();

		public int x;
		public int y;

		/// <summary>
		/// Pivot in image pixels; drawImage also places this image point at x, y on screen.
		/// </summary>
		public int axisX;
		public int axisY;
		public int zIndex;

		public string type = "";
		public double fps;
		public float angle;
		public float defaultAngle;
		public float step;
		public float amp;
		public long repeatCount;
		/// <summary>
		/// Maximum cycles; 0 or less means unlimited, since every check needs repeat &gt; 0.
		/// </summary>
		public long repeat;

		public DateTime startTime = new DateTime(0);


		public string text = "";
		public SoundPlayer sound;

		public double period = 1;
		public string easing = "linear";

		public string status = "idle";
		public int direction = 1;
		/// <summary>
		/// When set, a finished rotation, pendulum or frame sequence is no longer drawn; otherwise
		/// it stays at its default angle or last frame.
		/// </summary>
		public bool removeOnComplete = true;
		/// <summary>
		/// Lifetime in milliseconds after startTime; values of 0 or less mean no limit, since draw
		/// and isBusy only test duration &gt; 0.
		/// </summary>
		public int duration = -1;

		public Sprite(Form1 owner)
		{
			this.ownerForm = owner;
			startTime = DateTime.Now;
		}

		public void resetParam()
		{
			this.startTime = DateTime.Now;
			this.angle = this.defaultAngle;
			this.repeatCount = 0;
			this.status = "idle";
		}

		public void setImage(Image img)
		{
			this.img = img;
		}

		public void setType(string type)
		{
			this.type = type;
		}

		public void setZIndex(int value)
		{
			this.zIndex = value;
		}

		public void setDuration(int value)
		{
			this.duration = value;
		}

		public void setAngle(float value, bool init = false){
			this.angle = value;
			if(init){
			this.defaultAngle = this.angle;
			}
		}

		public void setAmplitude(float value){
			this.amp = value;
		}

		public void setPeriod(double value){
			this.period = value;
		}

		public void setEasing(string value){
			if(value == "linear" || value == "swing"){
				this.easing = value;
			}
		}

		public void setDirection(int value){
			if(value == -1 || value == 1){
				this.direction = value;
			}
		}

		// z-index の小さい順に並べる
		public int CompareTo(Sprite other){
			return this.zIndex.CompareTo(other.zIndex);
		}


		public void draw(Graphics g)
		{

			// Each sprite builds its own transform on the shared Graphics, so the previous one is
			// cleared first.
			g.ResetTransform();
			DateTime now = DateTime.Now;

			if(this.startTime.Ticks == 0){
				this.startTime = now;
			}

			if(duration > 0){
				if((now - this.startTime).TotalMilliseconds >= duration){
					this.status = "idle";
					return;
				}
			}

			switch(this.type){
				case "short_hand": 
					// At 15:30 the angle is 15*30 + 0.5*30 = 465, the same turn as 105 degrees.
					this.angle = now.Hour * 30 + (now.Minute / 60f) * 30; 
					this.drawImage(g,false);
					break;
				case "long_hand": 
					this.angle = now.Minute * 6  + (now.Second / 60f) * 6; 
					this.drawImage(g,false);
					break;
				case"second_hand": 
					this.angle = now.Second * 6; 
					this.drawImage(g,false);
					break;
				case "pendulum":
					this.pendulumMotion();
					this.drawImage(g,false);
					break;
				case "image":
					if(frameSequence != null){
						this.frameSequenceMotion();
					}
					if(img == null)	break;
					this.drawImage(g);
					break;
				case "datetime": 
					foreach(DigitItem item in this.digitItems){
						item.draw(g);	
					}
					break;
				case "sound":
					// A sound still playing keeps status "busy", so draws do not restart it; once
					// it ends, the next draw plays it again unless duration has run out.
					if(sound == null || !ownerForm.soundEnabled || this.status == "busy") break;
					this.playSound();
					break;
				case "message":
					if(!ownerForm.dialogEnabled) break;
					if(ownerForm.mDialog.status != "hide") break;
					// The dialog is a Form, so its setup runs on the owner's UI thread through
					// Invoke.
					ownerForm.Invoke((MethodInvoker)delegate(){
						ownerForm.mDialog.setDuration(this.duration);
						ownerForm.mDialog.setMessage(this.text);
						ownerForm.mDialog.showMessage();
					});
					
					break;
				default: 
					if(img == null)	break;
					this.drawImage(g);
					break;
				
			}
		}

		//回転行列を適用
		public void rotateGraphics(Graphics g, float angle)
		{		
			// Moves the axis to the origin, rotates and moves it back; the 0.5 offsets turn about
			// the centre of the axis pixel rather than its corner.
			g.TranslateTransform(-axisX - .5f, -axisY - .5f);
			g.RotateTransform(angle, MatrixOrder.Append);
			g.TranslateTransform(axisX + .5f, axisY + .5f, MatrixOrder.Append);
			
		}

		public void setPosition(int x, int y)
		{
			this.x = x;
			this.y = y;
			
		}

		public void setAxis(int x, int y){
			this.axisX = x;
			this.axisY = y;

		}

		public void drawImage(Graphics g, bool autoRotate = true){

			if(autoRotate){
			double elapsedTime = (DateTime.Now - this.startTime).TotalMilliseconds;
			DateTime newStartTime = DateTime.Now;
			// At fps 10, step 6 and 2500 ms elapsed, index is 25 and the angle is defaultAngle +
			// 150.
			double index   = Math.Floor(elapsedTime / (1000.0 / fps));

              // 現在の時刻までに何度回転したか
			double totalDegRot = 0;
			if(this.repeat > 0 && this.repeatCount >= this.repeat){
				this.angle = this.defaultAngle;
				this.status = "stop";
			}else{
				this.status = "busy";
				totalDegRot = this.step * index;
				this.angle = this.defaultAngle + (float)totalDegRot;
              	
			}
			// A full turn restarts the clock and counts one repeat: with fps 10 and step 6 that
			// happens after 60 frames, at 6000 ms.
			if(Math.Abs(totalDegRot) >= 360){
					this.startTime = newStartTime;
					this.angle %= 360;
					this.repeatCount++;
				}
            
			}
			this.rotateGraphics(g,this.angle);

            //画像の描画位置
			g.TranslateTransform(this.x - this.axisX,this.y - this.axisY,MatrixOrder.Append);
			if(!(this.status == "stop" && this.removeOnComplete)){
				// Right angles use nearest-neighbour sampling so the image stays pixel-exact; High
				// is restored for the next sprite.
				if(this.angle % 90 == 0) g.InterpolationMode = InterpolationMode.NearestNeighbor;
				g.DrawImage(img, 0, 0, img.Width, img.Height);
				g.InterpolationMode = InterpolationMode.High;
			}
		}

		public void pendulumMotion(){

			if(this.repeat > 0 && this.repeatCount > this.repeat){
				this.status = "stop";
				return;
			}else{
				this.status = "busy";

			float elapsedTime = (float)(DateTime.Now - this.startTime).TotalSeconds;
			float degRot = 0;

			float index = (float)(elapsedTime / this.period);

			if(this.easing == "swing"){
				degRot = (float)( Math.Sin(this.toRadians(360 * index)));
			}else{
				double t = 4.0 * (index % 1.0);
				// Triangle wave in phase with the sine: t of 0, 1, 2, 3, 4 gives 0, 1, 0, -1, 0,
				// so the swing spans plus and minus amp around defaultAngle.
				degRot = (float) Math.Min(Math.Abs(t + 1), Math.Abs(t - 3)) - 1;
						
			}
			this.repeatCount = (long)Math.Floor(elapsedTime / this.period);
			
			this.setAngle(this.defaultAngle + (this.direction * this.amp * degRot));
			}


		}

		public float toRadians (float degree) { 
			return (float)(degree / 180 * Math.PI); 
		}

		public void setStep(float step){
			this.step = step;
		}

		public void setRepeat(int repeat){
			this.repeat = repeat;
		}

		public void setFps(double fps)
		{
			this.fps = fps;
		}

		public void setSound(SoundPlayer sound){
			this.sound = sound;
		}

		public void frameSequenceMotion(){
    		double elapsedTime = (DateTime.Now - this.startTime).TotalMilliseconds;

    		// At fps 12 and 1000 ms index is 12; with 4 frames repeatCount is 3 and frame 0 is
    		// shown.
    		double index   = elapsedTime / (1000.0 / this.fps);

			this.repeatCount = (long)Math.Floor(index / this.frameSequence.Count);
			if(this.repeat > 0 && this.repeatCount >= this.repeat){
				this.status = "stop";
				if(this.removeOnComplete){
					this.img = null;
				}else{
					this.img = this.lastUsedImg;
				}
				return;
			}else{
				this.status = "busy";
			}

    		if(this.frameSequence == null || this.frameSequence.Count == 0) {
    			return;
    		}
    		int i = (int)index % this.frameSequence.Count;

    		FrameEvent ev = this.frameSequence[i];
    		switch(ev.type)
    		{
        		case "image":
        			this.img = ev.img;
        			this.lastUsedImg = ev.img;
        			break;
        		case "blank":
        			this.img = null;
        			break;
        		// "sleep" holds the image the last "image" frame set, while "blank" shows nothing
        		// for its frame.
        		case "sleep":
        			this.img = this.lastUsedImg;
        			break;
        		default:
        			// 引数不正
        			break;
    		}
  		}

  		public bool isBusy(){
  			if(this.status == "busy"){
  				return true;
  			}

  			// A sprite with a duration counts as busy for that long after resetParam even when its
  			// status is idle.
  			if(duration > 0){
  				TimeSpan elapsedTime = DateTime.Now - this.startTime;
  				if(elapsedTime.TotalMilliseconds < duration){
  					return true;
  				}
  			}

  			return false;
  		}

  		/// <summary>
  		/// PlaySync blocks, so it runs on a pool thread. Status is "busy" from this call, before the
  		/// worker starts, until the sound ends.
  		/// </summary>
  		private void playSound(){

  			BackgroundWorker worker = new BackgroundWorker();
  			status = "busy";
  			worker.DoWork += new DoWorkEventHandler(delegate(object o, DoWorkEventArgs ea){
  				this.sound.PlaySync();
  				status = "idle";
  				// repeatCount counts completed plays; status returns to "idle" from the worker
  				// thread.
  				this.repeatCount++;
  			});

  			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(object o,RunWorkerCompletedEventArgs ea){
  				worker.Dispose();
  			});

  			worker.RunWorkerAsync();

  		}

	}
}
