/*
 * Creates a user with a role and an initial password, or updates an existing user's role and
 * enabled state. Which mode runs depends only on whether a user is passed in.
 */
namespace TradeAssistant.Desktop;

using TradeAssistant.Core;

public sealed class UserEditForm:EditorForm
{
 public UserEditForm(AppSession session,UserInfo?user=null):base(user is null?"新增用户":("用户权限 · "+user.Username),"填写完成后点击保存。未填写的资料可稍后补充。")
 {var name=Input("用户名","username",user?.Username??"",false,false);name.ReadOnly=user is not null;
  var role=Choice("角色","role",new[]{"普通用户","管理员"},user?.Role==UserRole.Admin?"管理员":"普通用户");
  // New users start enabled and cannot be disabled here, because the box is editable only when a
  // user exists.
  var active=new CheckBox{Text="启用",Checked=user?.Enabled??true,Name="userEnabled",AutoSize=true};Field("状态",active);active.Enabled=user is not null;
  // The password fields exist only for new users, so Commit reads them with ! only in that branch.
  var password=user is null?Input("初始密码（12～128 字符）","newPassword","",false,true):null;
  var confirm=user is null?Input("再次输入密码","confirmPassword","",false,true):null;
  // The role comes from the shown text: "管理员" maps to Admin and any other choice to User.
  Commit=()=>{var useRole=role.Text=="管理员"?UserRole.Admin:UserRole.User;
   if(user is null){if(password!.Text!=confirm!.Text)throw new ArgumentException("两次密码不一致。");session.Auth.CreateUser(name.Text,password.Text,useRole);}
   else session.Auth.UpdateUser(user.Id,useRole,active.Checked);
  };FormClosed+=(_,_)=>{password?.Clear();confirm?.Clear();};
 }
}
