/*
 * Camera pose, focal lengths, clip planes and wireframe flag for the preview.
 */
namespace DorlaLix.App;
using System.Numerics;
internal readonly record struct CreatorVboView(Vector3 Eye,Vector3 Forward,Vector3 Right,Vector3 Up,float FocalX,float FocalY,float Near,float Far,bool Wire);
