using AutoMapper;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Reference;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Login;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.DTO.Automapper
{
    /// <summary>
    /// AutoMapper reads these maps only when the profile is added to a MapperConfiguration, so a
    /// map declared here has no effect until that configuration is built.
    /// </summary>
    public class ProjectProfile : Profile
    {
        public ProjectProfile()
        {
            // Mapping ProjectInfo onto a Project never sets CreatedByUserId. The reverse map
            // follows name conventions and so carries CreatedByUserId back out.
            CreateMap<ProjectInfo, Business.DomainEntities.Projects.Project>()
                .ForMember(dest => dest.CreatedByUserId, opt => opt.Ignore()).ReverseMap();

            // Before ReverseMap, the DTO-to-domain direction copies only scalar fields plus
            // BasemapId, which is taken from the nested Basemap or left null when it is absent.
            // Layers, users, criteria, access requests, the basemap entity and share fields keep
            // whatever the target entity already holds. After ReverseMap, the domain-to-DTO
            // direction fills all of those. It also renders GeographicOrigin as WKT text.
            // ShareExpires is relabelled as UTC without shifting the clock value and written in
            // round-trip "O" format, so 10:30 becomes "...T10:30:00.0000000Z". A missing expiry
            // maps to null.
            CreateMap<ProjectDetailsDto, Business.DomainEntities.Projects.Project>()
                .ForMember(
                    dest => dest.BasemapId,
                    opt => opt.MapFrom(src => src.Basemap == null ? (int?)null : src.Basemap.BasemapId))
                .ForMember(dest => dest.Basemap, opt => opt.Ignore())
                .ForMember(dest => dest.Layers, opt => opt.Ignore())
                .ForMember(dest => dest.Users, opt => opt.Ignore())
                .ForMember(dest => dest.AccessRequests, opt => opt.Ignore())
                .ForMember(dest => dest.Criteria, opt => opt.Ignore())

                //Share capabilities are not pushed from the client to the server.  These fields are provided for clarity in updating the client.  Server side updates are handled by the BLL
                .ForMember(dest => dest.ShareToken, opt => opt.Ignore())
                .ForMember(dest => dest.ShareMemo, opt => opt.Ignore())
                .ForMember(dest => dest.ShareExpires, opt => opt.Ignore())

                //The client need not push this data to the server, but the mapping is provided for completeness in client code
                .ForMember(dest => dest.CreatedByUserId, opt => opt.Ignore())


                .ReverseMap()
                .ForMember(dest => dest.WktGeographicOriginPoint, opt => opt.MapFrom(src => src.GeographicOrigin.ToText().ToString()))
                .ForMember(dest => dest.Users, opt => opt.MapFrom(src => src.Users))

                .ForMember(dest => dest.Layers, opt => opt.MapFrom(src => src.Layers))

                .ForMember(dest => dest.Criteria, opt => opt.MapFrom(src => src.Criteria))

                .ForMember(dest => dest.Basemap, opt => opt.MapFrom(src => src.Basemap))

                .ForMember(dest => dest.AccessRequests, opt => opt.MapFrom(src => src.AccessRequests))

                //Share capabilities are not pushed from the client to the server.  These fields are provided for clarity in updating the client.  Server side updates are handled by the BLL
                .ForMember(dest => dest.ShareToken, opt => opt.MapFrom(src => src.ShareToken))
                .ForMember(dest => dest.ShareMemo, opt => opt.MapFrom(src => src.ShareMemo))
                .ForMember(dest => dest.ShareExpires, opt => opt.MapFrom(src => src.ShareExpires.HasValue ? DateTime.SpecifyKind(src.ShareExpires.Value, DateTimeKind.Utc).ToString("O") : null));

            // Id is mapped explicitly, and ReverseMap makes the layer map work in both directions,
            // so nested Layers on the project map resolve through it.
            CreateMap<ProjectDetailsDto.LayerInfo, Business.DomainEntities.Projects.MapLayer>().ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id)).ReverseMap();

            // The LastOpened option follows ReverseMap, so it applies only when a ProjectUser is
            // turned into a ProjectUserRole. It fills LastOpened from LastProjectAccess, whose
            // name would not match by convention.
            CreateMap<ProjectDetailsDto.ProjectUserRole, ProjectUser>().ReverseMap().ForMember(dest => dest.LastOpened, opt => opt.MapFrom(src => src.LastProjectAccess));

            // Criteria entries convert by matching member names in both directions; the project
            // map uses this for its Criteria list.
            CreateMap<ProjectDetailsDto.ProjectCriteriaInfo, Business.DomainEntities.Projects.ProjectCriteria>().ReverseMap();

            // The request DTO uses lowercase member names, so each one is paired by hand with its
            // domain member. For example, idToken becomes LoginData and loginType becomes
            // AccountType.
            CreateMap<AccountRequestDto, UserRequest>()
                .ForMember(dest => dest.Email, opt => opt.MapFrom(src => src.email))
                .ForMember(dest => dest.LoginData, opt => opt.MapFrom(src => src.idToken))
                .ForMember(dest => dest.Handle, opt => opt.MapFrom(src => src.handle))
                .ForMember(dest => dest.Organization, opt => opt.MapFrom(src => src.organization))
                .ForMember(dest => dest.AccountType, opt => opt.MapFrom(src => src.loginType))
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.id))
                .ReverseMap();

            // Users and UserInfo share member names, so convention alone maps them both ways.
            CreateMap<UserInfo, User>().ReverseMap();

            // CustomerName is null when the user has no Customer loaded. In the reverse direction,
            // Customer and Projects are ignored, so mapping a DTO onto a User leaves those
            // navigation properties untouched.
            CreateMap<User, UserDetailsDto>()
                .ForMember(dest => dest.CustomerId, opt => opt.MapFrom(src => src.CustomerId))
                .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.Name : null))
                .ForMember(dest => dest.ProjectAccessRequests, opt => opt.MapFrom(src => src.AccessRequests))
                .ReverseMap()
                .ForMember(dest => dest.Customer, opt => opt.Ignore())
                .ForMember(dest => dest.Projects, opt => opt.Ignore());

            // Flattens the project behind a membership into one row. Most fields are read through
            // the Project navigation, while LastOpened comes from the membership's own
            // LastProjectAccess. The Project navigation must therefore be populated for the row to
            // carry project data.
            CreateMap<ProjectUser, UserProjectInfo>()
                .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.Project.DateCreated))
                .ForMember(dest => dest.LastOpened, opt => opt.MapFrom(src => src.LastProjectAccess))
                .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(src => src.Project.Name))
                .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Project.Description))
                .ForMember(dest => dest.ProjectLocation, opt => opt.MapFrom(src => src.Project.ProjectLocation))
                .ForMember(dest => dest.InstallationName, opt => opt.MapFrom(src => src.Project.InstallationName))
                .ForMember(dest => dest.InstallationDescription, opt => opt.MapFrom(src => src.Project.InstallationDescription))
                .ForMember(dest => dest.Organization, opt => opt.MapFrom(src => src.Project.Organization))
                .ForMember(dest => dest.SubmittalContactName, opt => opt.MapFrom(src => src.Project.SubmittalContactName))
                .ForMember(dest => dest.SubmittalContactTitle, opt => opt.MapFrom(src => src.Project.SubmittalContactTitle))
                .ForMember(dest => dest.SubmittalContactPhone, opt => opt.MapFrom(src => src.Project.SubmittalContactPhone))
                .ForMember(dest => dest.SubmittalContactEmail, opt => opt.MapFrom(src => src.Project.SubmittalContactEmail))
                .ForMember(dest => dest.SubmittalMailingAddress, opt => opt.MapFrom(src => src.Project.SubmittalMailingAddress))
                .ForMember(dest => dest.ProjectStatus, opt => opt.MapFrom(src => src.Project.Status));

            // Login records map by convention in both directions.
            CreateMap<DomainEntities.Users.Login, UserLoginInfo>().ReverseMap();

            // Basemap details map by convention both ways; the project map relies on this for its
            // nested Basemap.
            CreateMap<BaseMap, ProjectDetailsDto.BasemapInfo>()
                .ReverseMap();

            // UserCount counts every user of the customer whatever their state, and is 0 when
            // Users is null. Mapping back ignores Users, so the count never becomes a collection.
            CreateMap<Customer, CustomerDetailsDto>()
                .ForMember(c => c.UserCount, opt => opt.MapFrom(src => src.Users == null ? 0 : src.Users.Count()))
                .ReverseMap()
                .ForMember(c => c.Users, opt => opt.Ignore());

            // Unlike the details DTO, only users whose Status includes the Active flag are
            // counted. EditorCount further requires the ProjectWriter system-role flag. A user
            // with Active plus another status flag still counts, because HasFlag tests for
            // inclusion rather than equality.
            CreateMap<Customer, CustomerInfo>()
                .ForMember(c => c.UserCount, opt => opt.MapFrom(src => src.Users == null ? 0 : src.Users.Where(u => u.Status.HasFlag(UserState.Active)).Count()))
                .ForMember(c => c.EditorCount, opt => opt.MapFrom(src => src.Users == null ? 0 : src.Users.Where(u => u.Status.HasFlag(UserState.Active) && u.SystemRole.HasFlag(SystemRole.ProjectWriter)).Count()))
                .ReverseMap();

            // The forward direction maps a request DTO onto the entity by convention. The reverse
            // direction is declared again below with explicit members.
            CreateMap<ProjectAccessRequestInfo, ProjectAccessRequest>().ReverseMap();

            // User name, email and organization are flattened from the User navigation, and share
            // fields are copied from the Project whatever the request status. For a request that
            // is not Accepted, the project's identity is blanked. InitialRole becomes None,
            // ProjectId becomes Guid.Empty, ProjectName becomes null and ProjectStatus becomes the
            // enum default.
            CreateMap<ProjectAccessRequest, ProjectAccessRequestInfo>()
                .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.User.Name))
                .ForMember(dest => dest.UserEmail, opt => opt.MapFrom(src => src.User.Email))
                .ForMember(dest => dest.UserOrganizationName, opt => opt.MapFrom(src => src.User.Organization))

                .ForMember(dest => dest.ShareMemo, opt => opt.MapFrom(src => src.Project.ShareMemo))
                .ForMember(dest => dest.ShareToken, opt => opt.MapFrom(src => src.Project.ShareToken))
                .ForMember(dest => dest.ShareExpires, opt => opt.MapFrom(src => src.Project.ShareExpires))

                .ForMember(dest => dest.InitialRole, opt => opt.MapFrom(src => src.Status == ProjectAccessRequest.RequestStatus.Accepted ? src.InitialRole : ProjectRole.None))
                .ForMember(dest => dest.ProjectId, opt => opt.MapFrom(src => src.Status == ProjectAccessRequest.RequestStatus.Accepted ? src.ProjectId : Guid.Empty))

                .ForMember(dest => dest.ProjectName, opt => opt.MapFrom(src => src.Status == ProjectAccessRequest.RequestStatus.Accepted ? src.Project.Name : null))
                .ForMember(dest => dest.ProjectStatus, opt => opt.MapFrom(src => src.Status == ProjectAccessRequest.RequestStatus.Accepted ? src.Project.Status : default(ProjectState)));




            CreateMap<TodoItem, TodoItemInfo>()
                .ReverseMap();

            // The three list members are stored on the entity as serialized text through the
            // SerializeObject extension; a null list stays null. HostProjectId and HostProject are
            // ignored, so mapping a DTO onto a Drawing does not change which project owns it.
            CreateMap<DrawingInfo, Drawing>()
                .ForMember(dest => dest.CustomGraphics, opt => opt.MapFrom(src => src.CustomGraphics == null ? null : src.CustomGraphics.SerializeObject(default, false)))
                .ForMember(dest => dest.Calcs, opt => opt.MapFrom(src => src.Calcs == null ? null : src.Calcs.SerializeObject(default, false)))
                .ForMember(dest => dest.Encumberances, opt => opt.MapFrom(src => src.Encumberances == null ? null : src.Encumberances.SerializeObject(default, false)))

                .ForMember(dest => dest.HostProjectId, opt => opt.Ignore())
                .ForMember(dest => dest.HostProject, opt => opt.Ignore());

            // This mirrors the map above, turning the stored text back into typed lists of drawing
            // items, calculations and encumberances. Null text yields a null list, so a drawing
            // saved without one of these lists keeps it null after a round trip.
            CreateMap<Drawing, DrawingInfo>()
                .ForMember(dest => dest.CustomGraphics, opt => opt.MapFrom(src => src.CustomGraphics == null ? null : src.CustomGraphics.DeserializeObject<List<DrawingInfo.CustomDrawingItem>>(default, false)))
                .ForMember(dest => dest.Calcs, opt => opt.MapFrom(src => src.Calcs == null ? null : src.Calcs.DeserializeObject<List<CalculationInfo>>(default, false)))
                .ForMember(dest => dest.Encumberances, opt => opt.MapFrom(src => src.Encumberances == null ? null : src.Encumberances.DeserializeObject<List<EncumberanceInfo>>(default, false)));
        }
    }
}
