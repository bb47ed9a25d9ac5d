/*
 * Shows a modal 3×3 grid of text boxes, with rows for move, turn and percent scale and columns for
 * X, Y and Z. The button parses all nine and sets DialogResult only if every step succeeds, so
 * read the vector properties only after ShowDialog returns true.
 */
using System; using System.Globalization; using System.Numerics; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives;
namespace DorlaLix.App;
internal sealed class TransformDialog:Window{public Vector3 Translation{get;private set;} public Vector3 Rotation{get;private set;} public Vector3 Scale{get;private set;} readonly TextBox[,] values=new TextBox[3,3];
 public TransformDialog(){Title="Objekt bearbeiten";Width=440;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;var p=new StackPanel{Margin=new Thickness(15)};Content=p;string[] labels={"Verschieben (mm)","Drehen (Grad)","Skalieren (%)"};
 // Scale starts at 100 and the other rows at 0, so untouched input means no change.
 for(int r=0;r<3;r++){p.Children.Add(new TextBlock{Text=labels[r],Margin=new Thickness(0,8,0,4)});var g=new UniformGridHelper();for(int c=0;c<3;c++){var st=new StackPanel{Margin=new Thickness(3)};st.Children.Add(new TextBlock{Text="XYZ"[c].ToString()});values[r,c]=new TextBox{Text=r==2?"100":"0"};st.Children.Add(values[r,c]);g.Children.Add(st);}p.Children.Add(g);}
 // Percent becomes a factor, so 150 becomes 1.5; a non-positive scale throws, so the shared catch
 // shows the message and keeps the dialog open.
 var b=new Button{Content="Übernehmen",IsDefault=true,Margin=new Thickness(0,12,0,0)};b.Click+=(_,_)=>{try{Translation=ReadVector(0);Rotation=ReadVector(1);Scale=ReadVector(2)/100f;if(Scale.X<=0||Scale.Y<=0||Scale.Z<=0)throw new FormatException();DialogResult=true;}catch{MessageBox.Show(this,"Bitte gültige Zahlen und positive Skalierung eingeben.");}};p.Children.Add(b);}
 /// <summary>
 /// Parsing uses the current culture, so under German settings the user types a decimal comma; NaN
 /// and infinity are rejected.
 /// </summary>
 static float Parse(string s){float x=float.Parse(s,CultureInfo.CurrentCulture);if(!float.IsFinite(x))throw new FormatException();return x;} Vector3 ReadVector(int i)=>new(Parse(values[i,0].Text),Parse(values[i,1].Text),Parse(values[i,2].Text));private sealed class UniformGridHelper:UniformGrid{public UniformGridHelper(){Columns=3;}}}
