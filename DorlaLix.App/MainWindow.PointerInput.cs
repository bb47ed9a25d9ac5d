/*
 * Handles mouse-driven work in the 3D view: camera orbit and pan, moving, rotating and scaling a
 * model through a drag preview, brush painting, cut-plane dragging, and committing a cut model as
 * separate parts. A press in View_Down picks a PointerAction and captures the mouse, View_Move
 * updates that action from pixel deltas, and View_Up commits or discards it and always ends with
 * ResetPointer. Drag state (pointerObject, dragIndex, dragPreview and the drag offsets) is shared
 * between these handlers and is checked again before each use, because the scene visuals can be
 * rebuilt mid-drag. Resin preparation and the filament slice preview only allow orbit and pan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Numerics;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
 /// <summary>
 /// Replaces one object with its cut pieces at the same list position. Placement runs on a worker
 /// thread. Any failure there throws before the scene is touched, so the original object stays.
 /// </summary>
 async Task CommitParts(SceneObject item,MeshParts.Piece[] parts,bool place)
 {
  // The snapshot is taken before any change and passed to Remember at the end. The index locates
  // the original object both in the snapshot and in the new object list.
  var old=Snapshot();int index=items.IndexOf(item);
  // Profile is read once on the calling thread, so the worker uses a single value.
  var profile=Profile;
  var created=await Task.Run(()=>
  {
   // Bounds of every other object; the original is skipped because its pieces replace it.
   var bounds=old.Objects.Where((_,i)=>i!=index).Select(o=>o.Mesh.Bounds()).ToList();
   var list=new List<ProjectObject>();
   for(int i=0;i<parts.Length;i++)
   {
    var piece=parts[i];var mesh=piece.Mesh;
    // Each placed piece's bounds are added to the list, so later pieces avoid earlier ones. With
    // two pieces, piece 2 must fit around the others and piece 1.
    if(place){mesh=BedPlacement.TryPlace(mesh,profile,bounds,3f)??throw new InvalidOperationException("Nicht genügend Platz für beide Schnittteile. Original bleibt erhalten.");bounds.Add(mesh.Bounds());}
    // Pieces are numbered from 1 and keep the original's orientation.
    list.Add(new(item.Name+" – Teil "+(i+1),mesh,piece.Colors,item.Orientation));
   }
   return list;
  });
  // Example: with objects [A,B,C] and B cut into two pieces, the list becomes [A,B1,B2,C], and
  // index 1 then selects B1.
  var objectsNew=old.Objects.ToList();objectsNew.RemoveAt(index);objectsNew.InsertRange(index,created);
  await Restore(old with{Objects=objectsNew.ToArray()});
  ObjectList.SelectedIndex=index;Remember(old);Status.Text=$"{parts.Length} Teile erstellt";
 }

 /// <summary>
 /// Each press starts at most one action. A press that arrives during a busy phase or an unfinished
 /// action is ignored.
 /// </summary>
 void View_Down(object s,MouseButtonEventArgs e)
 {
  if(busy||pointerAction!=PointerAction.None)return;
  // startPointer is the fixed origin for click thresholds and drag offsets. last is updated on
  // every move to give per-move deltas.
  var p=e.GetPosition(View);startPointer=last=p;
  if(resinPreparing)
  {
   if(e.ChangedButton==MouseButton.Left)pointerAction=PointerAction.Orbit;
   else if(e.ChangedButton==MouseButton.Right||e.ChangedButton==MouseButton.Middle)pointerAction=PointerAction.Pan;else return;
   View.CaptureMouse();e.Handled=true;return;
  }
  if(fdmPreviewActive)
  {
   if(e.ChangedButton==MouseButton.Left)pointerAction=PointerAction.Orbit;
   else if(e.ChangedButton==MouseButton.Right||e.ChangedButton==MouseButton.Middle)pointerAction=PointerAction.Pan;else return;
   (s as UIElement)?.CaptureMouse();e.Handled=true;return;
  }
  // Middle and right presses stay undecided here. View_Move turns them into a pan after 5 pixels
  // of movement; otherwise View_Up treats them as a click.
  if(e.ChangedButton==MouseButton.Middle){pointerAction=PointerAction.Middle;}
  else if(e.ChangedButton==MouseButton.Right){(pointerObject,_,_,_,_,_)=PickObject(p);pointerAction=PointerAction.Context;}
  else if(e.ChangedButton==MouseButton.Left)
  {
var picked=PickObject(p);
// Cut mode: starting on a model drags the cut plane while LMB is down,
// starting on the empty bed orbits.
if(workspaceTool==4)
{
 if(picked.Item1!=null)
 {
  ObjectList.SelectedItem=picked.Item1;
  pointerAction=PointerAction.CutPlane;
  // Shift at press time picks the drag type for the whole drag: position instead of the two
  // angles.
  cutDragShift=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
 }
 else pointerAction=PointerAction.Orbit;
 View.CaptureMouse();e.Handled=true;return;
}
// Rotation rings and scale handles can be grabbed even when their handle
// strokes are outside the picked object's bounding box.
activeHandle=PaintMode.IsChecked==true?null:PickFrameHandle(p);
activeRotationRing=PaintMode.IsChecked==true?null:PickRotationRing(p);
// Grabbing a handle or ring acts on the current selection, even if the ray hit a different model
// or no model.
pointerObject=activeHandle!=null||activeRotationRing!=null?SelectedObject:picked.Item1;
if(PaintMode.IsChecked==true)
{
 if(pointerObject==null){pointerAction=PointerAction.Orbit;View.CaptureMouse();e.Handled=true;return;}
 ObjectList.SelectedItem=pointerObject;
 // Non-brush paint tools fill a region at once and return without capture, so no pointer action
 // stays active.
 if(BrushTool.IsChecked!=true){PaintRegion(pointerObject,picked.Item2,picked.Item4,picked.Item5,picked.Item6);e.Handled=true;return;}
  // Each stroke starts with empty buffers. It fixes angle, slot and radius (half the slider value)
  // for its whole length.
  strokePoints.Clear();strokeNormals.Clear();strokeFaces.Clear();strokeBreaks.Clear();strokeBreakPending=false;strokeAngle=(float)PaintAngle.Value;strokeRadius=(float)BrushRadius.Value/2f;strokeSlot=(byte)SelectedSlot;
 lastSample=p;AddStrokePoint(picked.Item2,picked.Item3,picked.Item4,picked.Item5,picked.Item6);
  pointerAction=PointerAction.Paint;
 }
 else if(pointerObject!=null)
 {
  // Prefer the active object's 3D visual, regardless of overlapping earlier chips.
  dragIndex=SceneIndex(pointerObject);
  if(objects.Children.Count!=items.Count)RebuildSceneVisuals();
  // Importing/duplicating can replace the slot between pick and drag start.
  if(!ValidSceneIndex(dragIndex))
  {
   pointerObject=null;activeHandle=null;ClearRotationDrag();RefreshFrameHandles();
   Status.Text="Bitte das Modell erneut auswählen.";e.Handled=true;return;
  }
  ObjectList.SelectedIndex=dragIndex;
  // Revalidate in case WPF re-entered Selection.Changed while selecting.
  dragIndex=SceneIndex(pointerObject);
  if(!ValidSceneIndex(dragIndex)){pointerObject=null;activeHandle=null;ClearRotationDrag();RefreshFrameHandles();e.Handled=true;return;}
   // A per-object preview must replace the enclosing group; mutating the
   // shared group made every drag move all objects.
  if(!ReferenceEquals(objects.Children[dragIndex],pointerObject.Visual))RebuildSceneVisuals();
  if(!ValidSceneIndex(dragIndex)||!ReferenceEquals(objects.Children[dragIndex],pointerObject.Visual)){pointerObject=null;activeHandle=null;ClearRotationDrag();RefreshFrameHandles();e.Handled=true;return;}
  // Mode 3 means a scale handle, 2 a rotation (Rotate tool active) and 1 a move. A grabbed ring
  // alone still gives mode 1 unless the Rotate tool is on.
  dragMode=activeHandle!=null?3:(rotateTool?2:1);
  // Offsets start at identity and are relative to the bounds centre taken at press time.
  var bounds=pointerObject.Bounds;dragCenter=(bounds.Item1+bounds.Item2)/2;dragTranslation=dragRotation=Vector3.Zero;dragScale=Vector3.One;
  BeginRotationRing(p);
  // The wrapper group takes the object's slot in the scene, so transforms set on it preview only
  // this object. ResetPointer puts the original visual back.
  dragPreview=new();dragPreview.Children.Add(pointerObject.Visual);objects.Children[dragIndex]=dragPreview;
  pointerAction=PointerAction.Transform;
 }
 else {ObjectList.SelectedItem=null;pointerAction=PointerAction.Orbit;}
} else return;
  View.CaptureMouse();e.Handled=true;
// Live painting starts only after capture, for brush strokes.
if(pointerAction==PointerAction.Paint&&pointerObject!=null)StartLivePaint(pointerObject);
 }

 // Adds one 3-D point to a brush stroke.
 // The captured drawing object is remembered so the preview cannot drift
 // onto another object while the mouse is outside the model bounds.
 void AddStrokePoint(Point3D p,Vector3 normal,int a,int b,int c)
 {
  var captured=pointerObject;if(captured==null)return;
  var topology=PaintTopology.For(captured.Mesh);int face=topology.FindFace(a,b,c);if(face<0)return;
  // Use the exact model normal for the chosen triangle.
  normal=FacePainting.Normals(captured.Mesh)[face];
  var world=new Vector3((float)p.X,(float)p.Y,(float)p.Z);
  // A point is kept when the stroke is empty, after a gap, or when it lies more than 0.11 ×
  // strokeRadius from the previous point. Example: BrushRadius 10 gives radius 5 and a squared
  // threshold of 25 × 0.0121 = 0.3025, so the spacing is 0.55.
  if(strokePoints.Count==0||strokeBreakPending||Vector3.DistanceSquared(world,strokePoints[^1])>strokeRadius*strokeRadius*.0121f){strokePoints.Add(world);strokeNormals.Add(normal);strokeFaces.Add(face);strokeBreaks.Add(strokeBreakPending);strokeBreakPending=false;}
 }

 /// <summary>
 /// The brush cursor follows the pointer even when no button is down, except in the slice preview.
 /// </summary>
 void View_Move(object s,MouseEventArgs e)
 {
  var p=e.GetPosition(View);
  if(!fdmPreviewActive)UpdateBrushCursor(p);
  if(pointerAction==PointerAction.None)return;
  double dx=p.X-last.X,dy=p.Y-last.Y;last=p;
  if(pointerAction==PointerAction.Middle)
  {
   // Under 5 pixels from the press the action stays a possible click. Beyond that it turns into a
   // pan and cannot return to a click.
   if((p-startPointer).Length<5)return;pointerAction=PointerAction.Pan;
  }
  if(pointerAction==PointerAction.Context)
  {
   if((p-startPointer).Length<5)return;pointerAction=PointerAction.Pan;
  }
  if(pointerAction==PointerAction.Paint)
  {
   // Samples are taken at most once per 3 pixels of pointer travel. A sample off the captured
   // object only flags a gap.
   if((p-lastSample).Length<3)return;var q=PickObject(p);
   if(ReferenceEquals(q.Item1,pointerObject))AddStrokePoint(q.Item2,q.Item3,q.Item4,q.Item5,q.Item6);else strokeBreakPending=true;
   lastSample=p;return;
  }
  if(pointerAction==PointerAction.CutPlane)
  {
   // Dragging up raises the position by 0.25 per pixel, kept within 1..99.
   if(cutDragShift)CutPosition.Value=Math.Clamp(CutPosition.Value-dy*.25,1,99);
   else
   {
    // Vertical movement tilts around X and horizontal movement around Y, both at 0.6 per pixel.
    CutAngleX.Value=WrapCutAngle(CutAngleX.Value+dy*.6);
    CutAngleY.Value=WrapCutAngle(CutAngleY.Value+dx*.6);
   }
   return;
  }
  if(pointerAction==PointerAction.Transform){UpdateDrag(p);return;}
  if(pointerAction==PointerAction.Pan)
  {
   // Pan in WPF's right-handed frame. Dragging from left/down should move the
   // scene left/down, matching the visual relationship between rotate, pan, and
   // zoom at the same clicked screen position.
   var right=Vector3D.CrossProduct(camera.LookDirection,camera.UpDirection);right.Normalize();
   Vector3D screenUp=Vector3D.CrossProduct(right,camera.LookDirection);screenUp.Normalize();
   // One pixel moves the target by distance divided by the view height. Example: distance 300 and
   // height 600 give 0.5 units per pixel.
   double scale=distance/Math.Max(1,View.ActualHeight);
   target+= (-right*dx+screenUp*dy)*scale;
  }
  else {yaw-=dx*.008;pitch=Math.Clamp(pitch+dy*.008,-1.54,1.54);}
  // The slice preview schedules its own camera update, and FlushFdmCamera applies it on release.
  if(fdmPreviewActive)ScheduleFdmCamera();else UpdateCamera();
 }

 void UpdateDrag(Point p)
 {
  // Ignore stale drag state after the scene visuals were rebuilt.
  if(dragPreview==null||pointerObject==null||!ValidSceneIndex(dragIndex)||!ReferenceEquals(objects.Children[dragIndex],dragPreview)||!ReferenceEquals(items[dragIndex],pointerObject))return;
  // Offsets are taken from the press point, not from the last move, so each update recomputes the
  // whole transform.
  var d=p-startPointer;var center=dragCenter;
  if(dragMode==1)
  {
   // Move with the actual camera ray and center height. A screen-space
   // multiplier falls behind/left of the pointer when the model is taller.
   Vector3 from,to;
   // Both points lie on the plane at the centre's height. If either ray misses, the previous
   // translation is kept.
   if(TryBedPoint(startPointer,center.Z,out from)&&TryBedPoint(p,center.Z,out to))dragTranslation=to-from;
  }
  else if(dragMode==2&&activeRotationRing.HasValue)
  {
   // Rotate with the grabbed ring.
   DragRotationRing(p);
  }
  else if(dragMode==2){dragRotation=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?new(0,(float)(d.Y*.6),0):new((float)(d.Y*.6),0,(float)(d.X*.6));}
  else if(dragMode==3){ScaleFromHandle(p);}
  // Transform3DGroup applies its children in order: scale, then rotations about X, Y and Z around
  // the press-time centre, then translation.
  var group=new Transform3DGroup();
  group.Children.Add(new ScaleTransform3D(dragScale.X,dragScale.Y,dragScale.Z,center.X,center.Y,center.Z));
  group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new(1,0,0),dragRotation.X),center.X,center.Y,center.Z));
  group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new(0,1,0),dragRotation.Y),center.X,center.Y,center.Z));
  group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new(0,0,1),dragRotation.Z),center.X,center.Y,center.Z));
  group.Children.Add(new TranslateTransform3D(dragTranslation.X,dragTranslation.Y,dragTranslation.Z));
  dragPreview.Transform=group;
  if(dragMode!=2)
  {
   // Show whether the previewed bounds still fit on the bed.
   var visualBounds=dragPreview.Bounds;
   if(!visualBounds.IsEmpty)
   {
    // The previewed Rect3D is turned into min/max corners for the bed check. VisualFor then picks
    // the visual for the out-of-bed or in-bed state.
    var replacement=pointerObject.VisualFor(!BedPlacement.Fits((new Vector3((float)visualBounds.X,(float)visualBounds.Y,(float)visualBounds.Z),new Vector3((float)(visualBounds.X+visualBounds.SizeX),(float)(visualBounds.Y+visualBounds.SizeY),(float)(visualBounds.Z+visualBounds.SizeZ))),Profile));
    // The child is swapped only when the chosen visual changes, to avoid reassigning the same
    // visual on every move.
    if(!ReferenceEquals(dragPreview.Children[0],replacement))dragPreview.Children[0]=replacement;
   }
  }
  // The selection overlay gets the same group, so it follows the preview.
  selectionOverlay.Transform=group;RefreshFrameHandles();
  if(dragMode==2)ShowRotation(ObjectOrientation.Append(pointerObject.Orientation,dragRotation));
 }

 // Intersect a screen ray with a horizontal plane. The pointer remains
 // glued to one in-plane point.
 bool TryBedPoint(Point p,double z,out Vector3 result)
 {
  result=default;var width=View.ActualWidth;var height=View.ActualHeight;
  if(width<1||height<1)return false;
  var look=camera.LookDirection;look.Normalize();
  var right=Vector3D.CrossProduct(look,camera.UpDirection);right.Normalize();
  var up=Vector3D.CrossProduct(right,look);up.Normalize();
  // FieldOfView is in degrees; dividing by 360 gives half the angle in radians. WPF's perspective
  // FieldOfView is horizontal, so the vertical offset is scaled by height/width.
  double tan=Math.Tan(camera.FieldOfView*Math.PI/360);
  // Example: the view centre gives offsets of zero, so the ray equals the look direction.
  var ray=look+right*((2*p.X/width-1)*tan)+up*((1-2*p.Y/height)*tan*height/width);
  // A ray that is almost horizontal never meets the plane usefully, so it is rejected.
  if(Math.Abs(ray.Z)<.00001)return false;
  // t ≤ 0 means the plane is behind the camera.
  double t=(z-camera.Position.Z)/ray.Z;if(t<=0)return false;
  var point=camera.Position+ray*t;result=new((float)point.X,(float)point.Y,(float)point.Z);
  return float.IsFinite(result.X)&&float.IsFinite(result.Y);
 }

 /// <summary>
 /// keepPreview leaves the preview group and the overlay transform in the scene while a transform
 /// is committed. All other drag state is still cleared.
 /// </summary>
 void ResetPointer(bool keepPreview=false)
 {
  if(!keepPreview)
  {
   // Put the object's own visual back in place of the drag preview.
   if(dragPreview!=null&&pointerObject!=null&&ValidSceneIndex(dragIndex)&&ReferenceEquals(items[dragIndex],pointerObject)&&ReferenceEquals(objects.Children[dragIndex],dragPreview))
     objects.Children[dragIndex]=pointerObject.Visual;
   selectionOverlay.Transform=Transform3D.Identity;
  }
  dragPreview=null;dragIndex=-1;pointerAction=PointerAction.None;pointerObject=null;activeHandle=null;ClearRotationDrag();
  // In the slice preview the capture may belong to the view's parent.
  if(fdmPreviewActive)
  {
   var owner=Mouse.Captured as UIElement;
   if(owner!=null&&ReferenceEquals(owner,View.Parent)){owner.ReleaseMouseCapture();}
   else View.ReleaseMouseCapture();
  }else View.ReleaseMouseCapture();
  // The frame handles and tool values are refreshed only when the object's own visual is back in
  // place.
  if(!keepPreview&&!fdmPreviewActive){RefreshFrameHandles();RefreshToolValues();}
 }

 async void View_Up(object s,MouseButtonEventArgs e)
 {
  var action=pointerAction;
  if(action==PointerAction.None)return;
  // In resin preparation a click picks, while a movement is just an orbit.
  if(resinPreparing)
  {
   // A left release within 4 pixels of the press counts as a pick. Anything longer was an orbit.
   if(action==PointerAction.Orbit&&e.ChangedButton==MouseButton.Left)
   {
    var end=e.GetPosition(View);
    if((end-startPointer).Length<4)PickResinPreparation(end);
   }
   ResetPointer();e.Handled=true;return;
  }
  // The slice preview only orbits and pans the camera.
  if(fdmPreviewActive)
  {
   if(e.ChangedButton==MouseButton.Left||e.ChangedButton==MouseButton.Right
     ||e.ChangedButton==MouseButton.Middle)
   {
    FlushFdmCamera();
    ResetPointer();e.Handled=true;
   }
   return;
  }
  // Middle click toggles the ribbon's active Rotate tool. A middle drag pans.
  if(action==PointerAction.Middle)
  {
   if(e.ChangedButton!=MouseButton.Middle)return;
   ResetPointer();SetRotateTool(!rotateTool);return;
  }
  // A release of a button that did not start the action is ignored, so the action stays active
  // until its own button comes up.
  if((action==PointerAction.Context||action==PointerAction.Pan)&&e.ChangedButton==MouseButton.Left)return;
  if((action==PointerAction.Transform||action==PointerAction.Paint||action==PointerAction.Orbit)&&e.ChangedButton!=MouseButton.Left)return;
  if(action==PointerAction.CutPlane)
  {
   if(e.ChangedButton==MouseButton.Left)ResetPointer();
   return;
  }
  // A final update at the release point makes sure the committed offsets match where the pointer
  // ended.
  if(action==PointerAction.Transform)UpdateDrag(e.GetPosition(View));
  if(action==PointerAction.Paint)
  {
   // The release point is added to the stroke only if it is still on the captured object.
   var q=PickObject(e.GetPosition(View));if(ReferenceEquals(q.Item1,pointerObject))AddStrokePoint(q.Item2,q.Item3,q.Item4,q.Item5,q.Item6);
   livePaintEnded=true;
   ResetPointer();return;
  }
  // Capture transform offsets before ResetPointer clears the drag state.
  var dragged=pointerObject;var translation=dragTranslation;var rotation=dragRotation;var scale=dragScale;
  var interactivePreview=dragPreview;
  // Only a real change is committed. A click without movement, or a busy state, falls through to a
  // plain reset.
  if(action==PointerAction.Transform&&dragged!=null&&!busy&&interactivePreview!=null&&(translation!=Vector3.Zero||rotation!=Vector3.Zero||scale!=Vector3.One))
  {
   // dragPreview is the exact visual the user just manipulated; keep it
   // in place while the transform is committed.
   ResetPointer(keepPreview:true);
   await CommitMouseTransform(dragged,interactivePreview,translation,rotation,scale);
   return;
  }
  else ResetPointer();
  if(dragged==null||busy)return;
  // Right mouse button opens the context menu on the object under the cursor.
  if(action==PointerAction.Context)ObjectContextMenu(dragged);
 }

 // Reset the interaction when the view loses mouse capture before the
 // button is released.
 void View_LostCapture(object s,MouseEventArgs e)
 {
  // Capture is expected on the view's parent in the slice preview and on the view otherwise.
  // Losing it mid-action cancels an open stroke and resets, with no commit.
  if(pointerAction!=PointerAction.None&&!(fdmPreviewActive
    ?ReferenceEquals(Mouse.Captured,View.Parent)
    :View.IsMouseCaptured))
   {if(pointerAction==PointerAction.Paint)CancelLiveStroke();if(fdmPreviewActive)FlushFdmCamera();ResetPointer();}
 }

 void HookPrintButton()
 {
  // Removing the handler before adding it keeps repeated calls from attaching it twice.
  if(JobPrintButton!=null){JobPrintButton.Click-=JobPrint_Click;JobPrintButton.Click+=JobPrint_Click;}
  if(JobViewButton!=null){JobViewButton.Click-=UpdatePrintAfterView;JobViewButton.Click+=UpdatePrintAfterView;}
 }
 void UpdatePrintAfterView(object sender,RoutedEventArgs e){UpdatePrintButton();}
 void UpdatePrintButton()
 {
  if(JobPrintButton==null)return;
  // Resin UI remains available, but printing is only enabled for FDM jobs.
  bool resin=Profile.Technology==PrintTechnology.Resin;
  // Printing needs a filament profile, no busy phase, an open slice preview and a job with at
  // least one layer.
  JobPrintButton.IsEnabled=!resin&&!busy&&fdmPreviewActive&&fdmJob!=null&&fdmJob.Layers.Length>0;
  JobPrintButton.ToolTip=resin
   ?"Resin-Druck: Herstellerformat und Netzwerkprotokoll noch nicht freigegeben"
   :JobPrintButton.IsEnabled
    ?"Lokaler FDM-Druck (ACE bis 8 Farben oder direkte Spule). Prüft Bahnplan und Druckerzustand."
    :"Zuerst FDM-Modell slicen und Slice-Ansicht öffnen.";
 }
}
