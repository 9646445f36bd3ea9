/*
 * Changes the user's own password, or resets another user's password when a user is passed in,
 * after checking that both entries match.
 */
namespace TradeAssistant.Desktop;

using TradeAssistant.Core;

public sealed class PasswordForm:EditorForm
{public PasswordForm(AppSession session,UserInfo?resetUser=null):base(resetUser is null?"修改本人密码":("重置密码 · "+resetUser.Username),"密码不会明文保存。修改本人密码后需要重新登录。"){
 // The old password is asked only when changing one's own password; a reset leaves old null.
 var old=resetUser is null?Input("原密码","oldPassword","",false,true):null;
 var next=Input("新密码（12～128 字符）","newPassword","",false,true);var confirm=Input("再次输入新密码","confirmPassword","",false,true);
 // A mismatch throws before any Auth call is made.
 Commit=()=>{if(next.Text!=confirm.Text)throw new ArgumentException("两次密码不一致。");
 if(resetUser is null)session.Auth.ChangeOwnPassword(old!.Text,next.Text);else session.Auth.ResetPassword(resetUser.Id,next.Text);};
 // All password boxes are cleared on close, whether or not the save succeeded.
 FormClosed+=(_,_)=>{old?.Clear();next.Clear();confirm.Clear();};
}}
